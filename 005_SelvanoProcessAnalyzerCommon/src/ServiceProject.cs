/*
 * Declares a project model whose integer Flags field starts at 0.
 */
namespace Selvano.ProcessAnalyzer.Common
{
    public class ServiceProject : ServiceGenericModel
    {
        public int Flags = 0;
    }
}
