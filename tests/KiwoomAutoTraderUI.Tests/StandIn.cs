using Microsoft.AspNetCore.Builder;
using TraderServerStub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KiwoomAutoTraderUI.Tests;

/// <summary>Starts the stand-in server in-process on a free loopback port.</summary>
public static class StandIn
{
    private static readonly Lazy<string> SharedBase = new(() => Start().Base);

    public static (WebApplication App, string Base) Start()
    {
        var app = StubServer.Create(new[] { "--urls", "http://127.0.0.1:0" });
        app.StartAsync().GetAwaiter().GetResult();
        return (app, app.Urls.First());
    }

    /// <summary>An ApiService pointed at the shared stand-in (the base is read when it is created).</summary>
    public static ApiService Api() => ApiFor(SharedBase.Value);

    public static ApiService ApiFor(string baseUrl)
    {
        Environment.SetEnvironmentVariable("KIWOOM_SERVER_BASE", baseUrl);
        return new ApiService();
    }
}
