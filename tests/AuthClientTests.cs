using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace ObviTia.Tests;

/// <summary>
/// All tests here change static LauncherConfig values, so they share one collection and do not run
/// alongside the others.
/// </summary>
[Collection(LauncherCollection.Name)]
public class AuthClientTests : IDisposable
{
    private readonly LoopbackHttpServer m_Auth = new LoopbackHttpServer();
    private readonly LoopbackHttpServer m_Portal = new LoopbackHttpServer();

    public AuthClientTests()
    {
        TestSupport.ResetConfig();
        TestSupport.UseDeadLoopback();
        LauncherConfig.AuthUrl = m_Auth.Url + "auth/";
        LauncherConfig.PortalAuthUrl = m_Portal.Url + "api/launcher-auth.php";
    }

    public void Dispose()
    {
        m_Auth.Dispose();
        m_Portal.Dispose();
        TestSupport.ResetConfig();
    }

    /// <summary>Answers success only for a request signed with the shared secret over a fresh timestamp.</summary>
    internal static bool VerifyAndAnswer(HttpListenerContext context, string body)
    {
        var request = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(body);
        bool valid;
        using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(LauncherConfig.SharedSecret)))
            valid = TestSupport.Hex(hmac.ComputeHash(Encoding.UTF8.GetBytes(request["client_version"] + "|" + request["timestamp"] + "|" + request["nonce"]))) == (string)request["signature"];
        // This checks that the nonce is 32 hex characters and that the timestamp is no more than a
        // minute from now.
        valid &= context.Request.HttpMethod == "POST" && (string)request["client_version"] == LauncherConfig.RequiredClientVersion
            && ((string)request["nonce"]).Length == 32 && Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - Convert.ToInt64(request["timestamp"])) < 60;
        LoopbackHttpServer.Respond(context, 200, valid ? "{\"success\":true}" : "{\"success\":false,\"error\":\"bad signature\"}");
        return true;
    }

    [Fact]
    public void PerformHandshake_SignedRequestIsAccepted()
    {
        m_Auth.Handler = VerifyAndAnswer;
        string error;
        Assert.True(AuthClient.PerformHandshake(out error), error);
        Assert.Null(error);
        // The first route answered, so exactly one request was made and the portal was never
        // contacted.
        Assert.Equal(new[] { "POST /auth/" }, m_Auth.Requests);
        Assert.Empty(m_Portal.Requests);
        Assert.All(new[] { LauncherConfig.DefaultAuthUrl, LauncherConfig.DefaultPortalAuthUrl }, url => Assert.StartsWith("https://", url));
    }

    [Theory]
    [InlineData(200, "{\"success\":false,\"error\":\"Account banned\"}", "Account banned")]
    [InlineData(200, "{\"success\":\"true\"}", "Authorization was refused.")]
    [InlineData(200, "not json", "Authorization was refused.")]
    [InlineData(403, "{\"error\":\"Clock skew\"}", "HTTP 403 Clock skew")]
    [InlineData(500, "oops", "HTTP 500 Internal Server Error")]
    public void PerformHandshake_RefusalOrHttpError_ReportsErrorWithoutFallback(int status, string answer, string expectedError)
    {
        m_Auth.Handler = (context, body) => { LoopbackHttpServer.Respond(context, status, answer); return true; };
        string error;
        Assert.False(AuthClient.PerformHandshake(out error));
        Assert.Equal(expectedError, error);
        Assert.Empty(m_Portal.Requests);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void PerformHandshake_UnreachableRoute_FallsBackToPortalUnlessRouteRequired(bool requireRoute)
    {
        // Nothing listens on this address, so the connect fails and counts as unreachable.
        LauncherConfig.AuthUrl = TestSupport.DeadUrl() + "auth/";
        LauncherConfig.RequireSelectedServerAuthRoute = requireRoute;
        m_Portal.Handler = VerifyAndAnswer;
        string error;
        bool authorized = AuthClient.PerformHandshake(out error);

        Assert.Equal(!requireRoute, authorized);
        Assert.Equal(requireRoute ? 0 : 1, m_Portal.Requests.Count);
        // With fallback off, the connect failure's message stays as the error.
        Assert.Equal(requireRoute, error != null);
    }

    [Fact]
    public void CheckServerStatus_TrueOnlyWhenPortAccepts()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Assert.True(AuthClient.CheckServerStatus("127.0.0.1", port));
        }
        finally
        {
            listener.Stop();
        }
        // Nothing listens on a free port, so the connection is refused and the check gives false.
        Assert.False(AuthClient.CheckServerStatus("127.0.0.1", TestSupport.FreePort()));
    }
}
