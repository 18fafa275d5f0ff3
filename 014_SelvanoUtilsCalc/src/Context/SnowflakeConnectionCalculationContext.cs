namespace Selvano.Utils.Calc.Context
{
    /// <summary>
    /// Context for Snowflake database connection.
    /// </summary>
    public class SnowflakeConnectionCalculationContext : BaseContext
    {
        #region Registration

        /// <summary>
        /// Registers functions to <see cref="FunctionLibrary"/>.
        /// </summary>
        public static void RegisterToFunctionLibrary()
        {

        }
        #endregion

        #region Constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        public SnowflakeConnectionCalculationContext(BaseContext parent) : base(parent)
        {
        }
        #endregion

        #region ContextCreation

        /// <summary>
        /// A factory method for creating new contexts. Can be used
        /// to override built-in function implementations (e.g. in subclasses).
        /// </summary>
        /// <param name="parent">parent context, cannot be <c>null</c></param>
        /// <returns>a new context instance</returns>
        public static new BaseContext Create(BaseContext parent)
        {
            // Subclasses can hide this method to supply their own context type.
            return new SnowflakeConnectionCalculationContext(parent);
        }
        #endregion
    }

}
