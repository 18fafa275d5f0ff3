/*
 * Pairs a parameter name with its selected values, copied into a new list so that later changes to
 * the input array do not affect it.
 */
using System.Collections.Generic;

namespace Selvano.Reporting.Word.BusinessLogic.Tag
{
    public class ParameterData
    {
        public ParameterData( string name, string[] selectedValues )
        {
            Name = name;
            // selectedValues must not be null, because its Length is read before copying.
            ParameterValues = new List<string> ( selectedValues.Length );
            ParameterValues.AddRange( selectedValues );
        }

        public string Name { get; set; }
        public List<string> ParameterValues { get; set; }
    }
}
