namespace Selvano.Utils;

public sealed class TypeTolerantNumberComparer : IComparer<object>
{
	private TypeTolerantNumberComparer() { }

	public static TypeTolerantNumberComparer Instance { get; } = new();

	public int Compare(object x, object y)
	{
		var ret = Comparer<object>.Default;
		// When only one side is a float, the other side is converted to double, so 2 vs 2.5
		// compares as 2.0 vs 2.5; pairs of other numeric types are left unconverted.
		if (x.IsNumber() && y.IsNumber())
		{
			var xIsFloat = x.IsFloat();
			var yIsFloat = y.IsFloat();
			if (xIsFloat != yIsFloat)
			{
				if (xIsFloat)
				{
					y = Convert.ToDouble(y, System.Globalization.CultureInfo.InvariantCulture);
				}
				if (yIsFloat)
				{
					x = Convert.ToDouble(x, System.Globalization.CultureInfo.InvariantCulture);
				}
			}
		}
		return ret.Compare(x, y);
	}
}
