using Selvano.Utils.Calc;
using System.Collections.Generic;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.ExpressionBuilder
{
   public record ColumnMappingConfiguration( string RightColumnName, bool AssumeJoinColumnValuesAreNotNull = false )
   {
      public string ToExpressionString(string leftColumnName, bool reversed)
      {
         // When reversed, the label sides swap while the column arguments keep their positions, so
         // leftColumnName is emitted under "Right".
         var (l, r) = reversed ? (l: "Right", r: "Left") : (l: "Left", r: "Right");
         // Emits an expression object literal, for example #{"Left": "a", "Right": "b", "NotNull":
         // false}; doubled braces produce the literal braces.
         return $@"#{{""{l}"": ""{Selvano.Utils.Calc.Functions.EncodeLabel(leftColumnName)}"", ""{r}"": ""{Selvano.Utils.Calc.Functions.EncodeLabel(RightColumnName)}"", ""NotNull"": {(AssumeJoinColumnValuesAreNotNull ? "true" : "false")}}}";
      }
   }


   internal class JoinColumnConfigurations
   {
      public Dictionary<string, ColumnMappingConfiguration> ColumnMapping;      
      /// <summary>
      /// Contains the actual names for each left key that is found in the "source" (as opposed to defined at all levels). This is just to coordinate column name mangling in "trickier" contexts. 
      /// </summary>
      public Dictionary<string, string> LevelDataSourceColumnName;
      public JoinColumnConfigurations()
      {
         ColumnMapping = new Dictionary<string, ColumnMappingConfiguration>();
      }
      public JoinColumnConfigurations(Dictionary<string, ColumnMappingConfiguration> columnMapping)
      {
         ColumnMapping = columnMapping;
      }
      /// <summary>
      /// Rebuilds LevelDataSourceColumnName on every call; a left key keeps its own name unless the
      /// right column resolves to a different source name, in which case that source name is used.
      /// </summary>
      public void ValidateColumns(ExpressionBuilder eb)
      {
         LevelDataSourceColumnName = new Dictionary<string, string>();
         foreach (var item in ColumnMapping)
         {
            var targetName = eb.GetSourceNameForTargetColumn(item.Value.RightColumnName);
            LevelDataSourceColumnName[item.Key] = targetName == item.Value.RightColumnName ? item.Key : targetName;
         }
      }
   }
}
