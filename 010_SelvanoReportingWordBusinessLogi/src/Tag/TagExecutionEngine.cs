/*
 * Runs tags one at a time while holding the state they share: the current execution scope and the
 * parameter values collected so far. A ForEach tag that opens a scope moves CurrentScope into a
 * child scope, and a ForEachEnd that closes one moves it back to the parent. A Parameter tag
 * appends its result to Parameters, which later tags receive for "{name}" substitution, so it must
 * run before any tag that references it. Every other tag simply executes against the current scope
 * and the collected parameters.
 */
using System.Collections.Generic;
using Ninject.Core;

namespace Selvano.Reporting.Word.BusinessLogic.Tag
{
    /// <summary>
    /// Defines mechanism for executing <see cref="ITag"/> instances
    /// </summary>
    public interface ITagExecutionEngine
    {
        /// <summary>
        /// Gets the current execution scope.
        /// </summary>
        /// <value>The current execution scope.</value>
        IExecutionScope CurrentScope { get;}
        int IterationsLeft { get; }
        List<ParameterData> Parameters
        {
            get;
        }
        /// <summary>
        /// Executes the tag instance.
        /// </summary>
        /// <param name="tagToExecute">The tag to execute.</param>
        /// <returns>The result of the tag execution.</returns>
        ITagResult ExecuteTag( ITag tagToExecute );
    }

    public class TagExecutionEngine : ITagExecutionEngine
    {
        private readonly ISelvanoDataProviderAdaptor dataProvider;
        private readonly IExecutionScope rootScope;
        #region Implementation of ITagExecutionEngine
        [InjectAttribute]
        public TagExecutionEngine( ISelvanoDataProviderAdaptor dataProvider)
        {
            this.dataProvider = dataProvider;
            // Execution starts in a new root scope with an empty parameter list.
            rootScope = new ExecutionScope ();
            CurrentScope = rootScope;
            Parameters = new List<ParameterData>();
        }


        public IExecutionScope CurrentScope
        {
            get;
            private set;
        }
        public int IterationsLeft 
        {
            get
            {
                return GetIterationsLeft ();
            } 
        }

        public List<ParameterData> Parameters { get; private set; }
        #endregion
        #region ITagExecutionEngine Members

        public ITagResult ExecuteTag( ITag tagToExecute )
        {
            switch ( tagToExecute.TagType )
            {
                case TagType.ForEach:
                case TagType.ForEachEnd:
                    return ExecuteForEachTag( tagToExecute );
                case TagType.Parameter:
                 return   ExecuteParameterTag (tagToExecute);
                default:
                    return tagToExecute.ExecuteTag( dataProvider,CurrentScope, Parameters );
            }
        }

        private int GetIterationsLeft()
        {
            // Walks from the current scope up through every parent and keeps the ObjectIdCount of
            // the last ForEach opener it finds, which is the outermost loop. With no loop open the
            // result is 1. Example: an inner loop with count 3 inside an outer loop with count 5
            // gives 5.
            int iterationsLeft = 1;
            for ( IExecutionScope scope = CurrentScope; scope != null; scope = scope.Parent )
            {
                if ( scope.ScopeOpenerTag != null && scope.ScopeOpenerTag.TagType == TagType.ForEach )
                {
                    iterationsLeft = ((ForEachTag)scope.ScopeOpenerTag).ObjectIdCount;
                }
            }
            return iterationsLeft;
        }
        private ITagResult ExecuteForEachTag( ITag tagToExecute )
        {
            var result = tagToExecute.ExecuteTag( dataProvider, CurrentScope , Parameters);

            // Any other execution result leaves the scope unchanged.
            switch ( result.ExecutionResult )
            {
                case TagExecutionResult.ScopeOpen:
                    // The new child scope becomes current before CloseOrUpdateScope receives it.
                    CurrentScope = CurrentScope.OpenScope( tagToExecute );
                    ((ForEachTag)tagToExecute).CloseOrUpdateScope(CurrentScope);
                    break;
                case TagExecutionResult.ScopeClose:
                    // Leaving a loop returns to the enclosing scope.
                    CurrentScope = CurrentScope.Parent;
                    break;
            }
            return result;
        }

        private ITagResult ExecuteParameterTag( ITag tagToExecute )
        {
            var result = tagToExecute.ExecuteTag( dataProvider, CurrentScope , Parameters);
            // Added even if a parameter with the same name is already present; substitution uses
            // List.Find, so the first entry added under a name wins.
            Parameters.Add ( result.ResultParameter );
            return result;
        }

        #endregion
    }
}
