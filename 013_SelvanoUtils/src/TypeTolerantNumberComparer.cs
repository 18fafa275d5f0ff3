namespace Selvano.Utils;

public sealed class TypeTolerantNumberComparer : IComparer<object>
{
	private TypeTolerantNumberComparer() { }

	public static TypeTolerantNumberComparer Instance { get; } = new();

	public int Compare(object x, object y)
	{
		var ret = Comparer<object>.Default;
		// When only one side is a float, the other side is converted to double, so 2 vs 2.5
		// compares as 2.0 vs 2.5; two floats of different types are both converted to double,
		// and two non-floats of different types are both converted to decimal.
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
			else if (x.GetType() != y.GetType())
			{
				if (xIsFloat)
				{
					x = Convert.ToDouble(x, System.Globalization.CultureInfo.InvariantCulture);
					y = Convert.ToDouble(y, System.Globalization.CultureInfo.InvariantCulture);
				}
				else
				{
					x = Convert.ToDecimal(x, System.Globalization.CultureInfo.InvariantCulture);
					y = Convert.ToDecimal(y, System.Globalization.CultureInfo.InvariantCulture);
				}
			}
		}
		return ret.Compare(x, y);
	}
}
