/*
 * One result type serves every tag kind. Each constructor sets ExecutionResult and ResultType
 * together; every constructor except the status-only one also fills exactly one payload property
 * and leaves the others null. Callers branch on ResultType to know which payload to read.
 */
using System.Drawing;
namespace Selvano.Reporting.Word.BusinessLogic.Tag
{
    public class TagResult : ITagResult
    {
        internal TagResult ( TagExecutionResult executionResult )
        {
            // Used for status-only results such as Failed; there is no payload and ResultType is
            // NoResultValue.
            ExecutionResult = executionResult;
            ResultType = TagResultValueType.NoResultValue;
        }

        internal TagResult ( ITableData resultData )
        {
            ExecutionResult = TagExecutionResult.Value;
            ResultType = TagResultValueType.TabularData;
            ResultTableData = resultData;
        }

        internal TagResult ( Image resultImage )
        {
            ExecutionResult = TagExecutionResult.Value;
            ResultType = TagResultValueType.Image;
            ResultImage = resultImage;
        }

        /// <summary>
        /// A null string still produces a Text result.
        /// </summary>
        internal TagResult ( string result )
        {
            ExecutionResult = TagExecutionResult.Value;
            ResultType = TagResultValueType.Text;
            ResultText = result;
        }

        internal TagResult( ParameterData result )
        {
            // ResultParameter is the value TagExecutionEngine appends to its parameter list after
            // a Parameter tag runs.
            ExecutionResult = TagExecutionResult.Parameter;
            ResultType = TagResultValueType.Parameter;
            ResultParameter = result;
        }
        #region Implementation of ITagResult
        public TagExecutionResult ExecutionResult
        {
            get;
            private set;
        }

        public TagResultValueType ResultType
        {
            get;
            private set;
        }

        public string ResultText
        {
            get;
            private set;
        }

        public Image ResultImage
        {
            get;
            private set;
        }

        public ITableData ResultTableData
        {
            get;
            private set;
        }

        public ParameterData ResultParameter
        {
            get;
            private set;
        }
        #endregion
    }
}
