/*
 * Checks conversion between the ServiceReference contract objects and the model's own objects.
 * Rule builds a contract filter rule of any contract class with the same common fields. A tree of
 * such rules goes through FilterRule.CreateFromServiceObject and back through ToServiceObject, and
 * is compared field by field. The layout test converts a contract layout holding an activity box,
 * a straight connector and a plain Shape with Layout.CreateFromServiceObject.
 */
using Selvano.ProcessAnalyzer.Common;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils;
using Xunit;
using ServiceReference = Selvano.ProcessAnalyzer.Service.Client.ServiceReference;

namespace Selvano.ProcessAnalyzer.Common.Tests;

public class ServiceObjectConversionTests
{
    /// <summary>
    /// T chooses the contract class and type its IntType, passed separately, so a caller must keep
    /// the two matching. Every rule gets the same version, view id, creator and inheritance ids, so
    /// the converted-back values can be checked against fixed numbers.
    /// </summary>
    private static T Rule<T>(FilterRule.ExpressionType type, long id, long? parentId, int order, params ServiceReference.FilterRule[] children)
        where T : ServiceReference.FilterRule, new()
    {
        return new T
        {
            Version = 2,
            IntType = (int)type,
            Id = id,
            ParentId = parentId,
            Order = order,
            ModelViewId = new ModelViewId((long?)null, 3, 4),
            CreatedDate = new DateTime(2024, 5, 6, 7, 8, 9),
            CreatedByUserId = 7,
            InheritedFromId = 20,
            InheritedFromViewId = 21,
            Children = children,
            Settings = new Dictionary<string, string>(),
            Payload = new Dictionary<string, string>()
        };
    }

    [Fact]
    public void FilterRuleTreeGoesFromItsContractToTheModelAndBack()
    {
        // A Union root, id 10, with two children: ids 11 and 12, parent 10, orders 1 and 2.
        var contract = Rule<ServiceReference.UnionExpression>(FilterRule.ExpressionType.Union, 10, null, 0,
            Rule<ServiceReference.ExcludeCasesExpression>(FilterRule.ExpressionType.ExcludeCases, 11, 10, 1),
            Rule<ServiceReference.NegationExpression>(FilterRule.ExpressionType.Negate, 12, 10, 2));

        // The model class follows the contract class, and the children are converted in their
        // given order.
        var rule = FilterRule.CreateFromServiceObject(contract);

        Assert.IsType<UnionExpression>(rule);
        Assert.Equal(new long?[] { 11, 12 }, rule.Children.Select(child => child.Id));
        Assert.IsType<ExcludeCasesExpression>(rule.Children.First());
        Assert.IsType<NegationExpression>(rule.Children.Last());

        // Converting back gives the matching contract class for each model rule, carrying the
        // common fields.
        var back = rule.ToServiceObject();

        Assert.IsType<ServiceReference.UnionExpression>(back);
        Assert.Equal(2, back.Version);
        Assert.Equal((int)FilterRule.ExpressionType.Union, back.IntType);
        Assert.Equal(10, back.Id);
        // The root was given no parent and keeps none.
        Assert.Null(back.ParentId);
        Assert.Equal(3, back.ModelViewId.ModelId);
        Assert.Equal(4, back.ModelViewId.ViewId);
        Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), back.CreatedDate);
        Assert.Equal(7, back.CreatedByUserId);
        Assert.Equal(20, back.InheritedFromId);
        Assert.Equal(21, back.InheritedFromViewId);
        Assert.Collection(back.Children,
            child =>
            {
                Assert.IsType<ServiceReference.ExcludeCasesExpression>(child);
                // Each child keeps parent id 10 and its order.
                Assert.Equal(10, child.ParentId);
                Assert.Equal(1, child.Order);
            },
            child =>
            {
                Assert.IsType<ServiceReference.NegationExpression>(child);
                Assert.Equal(2, child.Order);
                // A rule given an empty child array comes back with an empty, non-null one.
                Assert.Empty(child.Children);
            });
    }

    [Fact]
    public void LayoutShapesKeepTheirMostDerivedTypeAndUnknownShapesBecomeNull()
    {
        // unchecked is needed because 0xFF112233 is larger than int.MaxValue, so it becomes a
        // negative int.
        var box = new ServiceReference.ActivityBox
        {
            Id = 5,
            Text = "Order received",
            Rectangle = new ServiceReference.RectangleF { x = 10, y = 20, width = 100, height = 40 },
            Alignment = ServiceReference.StringAlignment.Far,
            ForegroundColor = new ServiceReference.Color { value = unchecked((int)0xFF112233) },
            BackgroundColor = new ServiceReference.Color { value = unchecked((int)0xFFFFFFFF) },
            FontSize = 9,
            ChildShapes = new ServiceReference.Shape[0]
        };
        var line = new ServiceReference.StraightConnector
        {
            FromId = 5,
            ToId = 6,
            From = new ServiceReference.PointF { x = 1, y = 2 },
            To = new ServiceReference.PointF { x = 3, y = 4 },
            ChildShapes = new ServiceReference.Shape[0]
        };
        // The third shape is a plain Shape of no derived type.
        var contract = new ServiceReference.Layout
        {
            Extents = new ServiceReference.RectangleF { x = 0, y = 0, width = 500, height = 300 },
            Shapes = new ServiceReference.Shape[] { box, line, new ServiceReference.Shape { ChildShapes = new ServiceReference.Shape[0] } }
        };

        var layout = Layout.CreateFromServiceObject(contract);

        Assert.Equal(500, layout.Extents.Width);
        // The unknown shape still takes a slot, so the count is 3 and the indexes match the
        // contract's.
        Assert.Equal(3, layout.Shapes.Count);
        var activityBox = Assert.IsType<Layout.ActivityBox>(layout.Shapes[0]);
        Assert.Equal(5, activityBox.Id);
        Assert.Equal("Order received", activityBox.Text);
        // Contract rectangles, points and alignment become System.Drawing values.
        Assert.Equal(new System.Drawing.RectangleF(10, 20, 100, 40), activityBox.Rectangle);
        Assert.Equal(System.Drawing.StringAlignment.Far, activityBox.Alignment);
        // Masking with 0xFFFFFF compares only the colour channels and ignores alpha.
        Assert.Equal(0x112233, activityBox.ForegroundColor.ToArgb() & 0xFFFFFF);
        var connector = Assert.IsType<Layout.StraightConnector>(layout.Shapes[1]);
        Assert.Equal(new System.Drawing.PointF(3, 4), connector.To);
        Assert.Equal(6, connector.ToId);
        // The plain Shape has no model counterpart, so it becomes null.
        Assert.Null(layout.Shapes[2]);
    }
}
