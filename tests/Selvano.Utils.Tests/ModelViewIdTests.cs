/*
 * Covers ModelViewId, a holder of nullable project, model and view ids. The tests check its
 * factories, copying and replacing, the Safe accessors that fault when an id is missing, and the
 * mapping to and from a parameter dictionary and a SQL where clause.
 */
using Selvano.Utils;
using Xunit;

namespace Selvano.Utils.Tests;

public class ModelViewIdTests
{
    [Fact]
    public void FactoriesSetOnlyTheirId()
    {
        var model = ModelViewId.CreateForModel(5);
        Assert.Equal(5, model.ModelId);
        Assert.Null(model.ProjectId);
        Assert.Null(model.ViewId);
        Assert.Equal(7, ModelViewId.CreateForProject(7).ProjectId);
        Assert.Equal(9, ModelViewId.CreateForFilter(9).ViewId);
        // A default-constructed instance reports IsEmpty; setting the model id, as CreateForModel
        // does, clears it.
        Assert.True(new ModelViewId().IsEmpty);
        Assert.False(model.IsEmpty);
    }

    [Fact]
    public void ReplaceViewIdAndMakeCopyLeaveTheOriginal()
    {
        var ids = new ModelViewId(1, 2, 3);
        var other = ids.ReplaceViewId(4);
        var copy = (ModelViewId)ids.MakeCopy();
        copy.ModelId = 20;
        Assert.Equal((1L, 2L, 4L), (other.ProjectId.Value, other.ModelId.Value, other.ViewId.Value));
        Assert.Equal((1L, 2L, 3L), (ids.ProjectId.Value, ids.ModelId.Value, ids.ViewId.Value));
        // The ids are taken from the given instance: the null modelId keeps the existing model id
        // 2, and viewId 8 replaces 3.
        var merged = new ModelViewId(modelViewId: ids, modelId: null, viewId: 8);
        Assert.Equal((1L, 2L, 8L), (merged.ProjectId.Value, merged.ModelId.Value, merged.ViewId.Value));
    }

    [Fact]
    public void SafeIdsFailWhenUnknown()
    {
        var ids = ModelViewId.CreateForProject(3);
        Assert.Equal(3, ids.SafeProjectId);
        var e = Assert.IsType<FaultException<UnsupportedOperation>>(Record.Exception(() => ids.SafeModelId));
        Assert.Equal("ModelId was expected to be defined", e.ErrorContext.Message);
    }

    [Fact]
    public void AddIdsToParameterContainerWritesKnownIds()
    {
        var parameters = new Dictionary<string, string> { { "ViewId", "old" } };
        // Only ids that are set are written, so the existing ViewId entry "old" survives because
        // this instance has no view id.
        new ModelViewId(1, 2).AddIdsToParameterContainer(parameters);
        Assert.Equal("1", parameters["ProjectId"]);
        Assert.Equal("2", parameters["ModelId"]);
        Assert.Equal("old", parameters["ViewId"]);
        var back = new ModelViewId(parameters.Where(p => p.Key != "ViewId").ToDictionary(p => p.Key, p => p.Value));
        Assert.Equal((1L, 2L), (back.ProjectId.Value, back.ModelId.Value));
        Assert.Null(back.ViewId);
        // Each column name is prefixed with the passed alias, and the model clause comes before
        // the project clause.
        Assert.Equal("[1].MOD_ID = 2 AND [1].MOD_PROJECT_ID = 1", back.CreateSqlWheres("[1]"));
    }
}
