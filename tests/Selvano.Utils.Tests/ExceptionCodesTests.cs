/*
 * Checks that faults built by the Make factories carry their exception code, details and type
 * through an ExceptionWrapper, and that the wrapper's JSON form converts back into a typed
 * FaultException. Each test wraps an exception with the Wrap helper. It then either inspects the
 * wrapper's ExceptionCode, ExceptionType and Details, or serializes the wrapper with
 * Newtonsoft.Json and passes the parsed JObject to ConvertJsonToException.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Selvano.Utils;
using Xunit;

namespace Selvano.Utils.Tests;

public class ExceptionCodesTests
{
    /// <summary>
    /// Builds a wrapper in two steps, the parameterless constructor and then Initialize with the
    /// exception; every test goes through this helper.
    /// </summary>
    private static ExceptionWrapper Wrap(Exception e)
    {
        var wrapper = new ExceptionWrapper();
        wrapper.Initialize(e);
        return wrapper;
    }

    [Fact]
    public void WrapperReportsTheCodeOfTheFault()
    {
        Assert.Equal((int)ExceptionCodes.LimitedModeException,
            Wrap(UnsupportedOperation.Make("limited", ExceptionCodes.LimitedModeException)).ExceptionCode);
        Assert.Equal((int)ExceptionCodes.ModelNotFound,
            Wrap(UnauthorizedAccess.Make("no model", ExceptionCodes.ModelNotFound)).ExceptionCode);
        // A fault made without a code and a plain .NET exception both leave ExceptionCode null,
        // not a default number.
        Assert.Null(Wrap(UnsupportedOperation.Make("plain")).ExceptionCode);
        Assert.Null(Wrap(new InvalidOperationException("x")).ExceptionCode);
    }

    [Fact]
    public void FaultDetailsReachTheClientAndComeBack()
    {
        var wrapper = Wrap(UnsupportedOperation.Make("Model is deleted.", "Unsupported operation.", ExceptionCodes.InvalidParameterValue));
        Assert.Equal("UnsupportedOperation", wrapper.ExceptionType);
        Assert.Equal("Model is deleted.", wrapper.Details["Message"]);

        // The round trip goes through JSON text re-parsed into a JObject, which is the form
        // ConvertJsonToException reads.
        var json = JObject.Parse(JsonConvert.SerializeObject(wrapper));
        var back = ExceptionWrapper.ConvertJsonToException(json, out var type, out var message);
        var fault = Assert.IsType<FaultException<UnsupportedOperation>>(back);
        Assert.Equal("UnsupportedOperation", type);
        Assert.Equal("Model is deleted.", fault.ErrorContext.Message);
    }

    [Fact]
    public void TimeOutKeepsItsOperationIdAndCode()
    {
        var json = JObject.Parse(JsonConvert.SerializeObject(Wrap(TimeOutException.Make("42", ExceptionCodes.HeartBeatNotReceived, "slow"))));
        var fault = Assert.IsType<FaultException<TimeOutException>>(ExceptionWrapper.ConvertJsonToException(json, out _, out _));
        Assert.Equal("42", fault.ErrorContext.OperationId);
        Assert.Equal(ExceptionCodes.HeartBeatNotReceived, fault.ErrorContext.ExceptionCode);
    }

    [Fact]
    public void ParametersOfAContextAreItsDetails()
    {
        var e = (FaultException)GatewayNotFound.Make("g1", "no such gateway");
        // The fault's Message puts the fixed text "Gateway not found." before the passed message,
        // while Details keeps the message alone under "Message" and the id under "GatewayId".
        Assert.Equal("Gateway not found. no such gateway", e.Message);
        var details = Wrap(e).Details;
        Assert.Equal("g1", details["GatewayId"]);
        Assert.Equal("no such gateway", details["Message"]);
        var named = (FaultException)MultipleObjectsHavingSameName.Make(MultipleObjectsHavingSameName.TypeName.Model, "m", 3, "p");
        // Here the dictionary comes straight from the fault's Detail, with no wrapper involved.
        Assert.Equal("m", named.Detail.ToDictionary()["Name"]);
    }
}
