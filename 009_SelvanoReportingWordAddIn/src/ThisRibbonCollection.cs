using Microsoft.Office.Tools.Ribbon;

namespace Selvano.Reporting.Word.AddIn
{
	[System.Diagnostics.DebuggerNonUserCode]
	[System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "12.0.0.0")]
	internal sealed class ThisRibbonCollection : RibbonCollectionBase
	{
		internal ThisRibbonCollection(RibbonFactory factory)
			: base(factory)
		{
		}

		internal SelvanoReportingRibbon SELVANOReportingRibbonV10
		{
			get { return this.GetRibbon<SelvanoReportingRibbon>(); }
		}
	}
}
