/*
 * Starts the agent the way its entry point does, either through Program.CreateBuilder with
 * command-line configuration or through Program.Main and its exit code. A TestHub or the
 * HubStandIn app stands on the other side. Each test aims Agent:CredentialFilePath at a temp file,
 * so runs never share a credential store. The tests cover stub-mode request handling, the identity
 * headers sent on connect, refusal of a bad setting, the pair command, and the default credential
 * location.
 */
using System.Text.Json;
using Syrinix.TallyConnector.Agent.Pairing;
using Syrinix.TallyConnector.Stubs.Hub;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Syrinix.TallyConnector.Agent.Tests;

/// <summary>The agent as Program starts it: the host, the worker and the pair command.</summary>
public class AgentTests
{
    [Fact]
    public async Task Agent_in_stub_mode_answers_each_hub_request_by_id()
    {
        using var hub = new TestHub();
        // UseStubExecutor answers from fixed sample data, so no Tally is needed; the dev tenant
        // and device ids are the identity this test expects on the connection.
        using var host = Program.CreateBuilder(
        [
            $"--Agent:HubWebSocketUrl={hub.AgentUrl}",
            "--Agent:UseStubExecutor=true",
            "--Agent:DevTenantId=tenant-1",
            "--Agent:DevDeviceId=device-1",
            $"--Agent:CredentialFilePath={TestHub.TempFile("credentials.json")}",
        ]).Build();
        await host.StartAsync();
        // With no credentials written to the file, the agent identifies itself through the two dev
        // headers; the next test shows that saved credentials replace them.
        var (socket, headers) = await hub.AcceptAsync();
        Assert.Equal("tenant-1", headers["X-Dev-Tenant-Id"]);
        Assert.Equal("device-1", headers["X-Dev-Device-Id"]);

        // The seven requests cover a listing, a delta, a request with missing params, a report,
        // alter ids, a refused operation and raw XML, all sent before any response is read.
        string[] requests =
        [
            """{"type":"request","id":"r1","operation":"GetCompanies","params":{}}""",
            """{"type":"request","id":"r2","operation":"GetLedgersChangedSince","params":{"sinceAlterId":5}}""",
            """{"type":"request","id":"r3","operation":"GetVouchersChangedSince","params":{}}""",
            """{"type":"request","id":"r4","operation":"GetReport","params":{"reportName":"TrialBalance"}}""",
            """{"type":"request","id":"r5","operation":"GetCurrentAlterIds","params":{}}""",
            """{"type":"request","id":"r6","operation":"DeleteCompany","params":{}}""",
            """{"type":"request","id":"r7","operation":"RawTallyXml","params":{"xml":"<ENVELOPE/>"}}""",
        ];
        foreach (var request in requests) await TestHub.SendAsync(socket, request);
        var responses = await TestHub.ReceiveResponsesAsync(socket, requests.Length);

        // Each expected value is a property of the stub data: two companies, one ledger altered
        // after id 5, a report of three rows, and alter ids of 42 and 1234.
        Assert.Equal(2, responses["r1"].GetProperty("result").GetArrayLength());
        var ledger = Assert.Single(responses["r2"].GetProperty("result").EnumerateArray());
        Assert.Equal("Acme Customer Co.", ledger.GetProperty("name").GetString());
        // Empty params for the voucher delta come back as an INVALID_PARAMS error response, not as
        // a dropped request.
        Assert.Equal("INVALID_PARAMS", responses["r3"].GetProperty("error").GetProperty("code").GetString());
        Assert.Equal(3, responses["r4"].GetProperty("result").GetProperty("rows").GetArrayLength());
        Assert.Equal(42, responses["r5"].GetProperty("result").GetProperty("mastersLastAlterId").GetInt32());
        Assert.Equal(1234, responses["r5"].GetProperty("result").GetProperty("vouchersLastAlterId").GetInt32());
        Assert.False(responses["r6"].GetProperty("ok").GetBoolean());
        Assert.Equal("OP_NOT_ALLOWED", responses["r6"].GetProperty("error").GetProperty("code").GetString());
        // RawTallyXml answers with the status code and the body of the reply, and here the body
        // starts with an ENVELOPE element.
        Assert.Equal(200, responses["r7"].GetProperty("result").GetProperty("statusCode").GetInt32());
        Assert.StartsWith("<ENVELOPE>", responses["r7"].GetProperty("result").GetProperty("body").GetString());
        await host.StopAsync();
    }

    [Fact]
    public async Task Paired_agent_sends_its_token_and_installation_id_and_uses_the_configured_url_when_the_credentials_have_none()
    {
        using var hub = new TestHub();
        var credentialFile = TestHub.TempFile("credentials.json");
        // A hub URL that is only blank space counts as none, so the agent must fall back to
        // Agent:HubWebSocketUrl to reach this TestHub at all.
        File.WriteAllText(credentialFile,
            """{"tenantId":"t","deviceId":"d","deviceToken":"token-1","hubWebSocketUrl":" "}""");
        using var host = Program.CreateBuilder(
        [
            $"--Agent:HubWebSocketUrl={hub.AgentUrl}",
            "--Agent:UseStubExecutor=true",
            "--Agent:DevTenantId=tenant-1",
            "--Agent:DevDeviceId=device-1",
            $"--Agent:CredentialFilePath={credentialFile}",
        ]).Build();
        await host.StartAsync();
        var (_, headers) = await hub.AcceptAsync();

        // The saved device token is sent as a bearer token, and the dev tenant header is absent
        // even though DevTenantId is still configured.
        Assert.Equal("Bearer token-1", headers["Authorization"]);
        Assert.Null(headers["X-Dev-Tenant-Id"]);
        // The agent keeps an installation-id file beside the credential file and sends its content
        // as X-Syrinix-Installation-Id.
        var installationId = File.ReadAllText(Path.Combine(Path.GetDirectoryName(credentialFile)!, "installation-id"));
        Assert.Equal(installationId, headers["X-Syrinix-Installation-Id"]);
        await host.StopAsync();
    }

    [Fact]
    public async Task Agent_refuses_to_start_with_an_out_of_range_setting()
    {
        // A heartbeat interval of 1 second is outside the accepted range, and Main reports this
        // with exit code 1 rather than throwing.
        Assert.Equal(1, await Program.Main(
        [
            "--Agent:HeartbeatIntervalSeconds=1",
            $"--Agent:CredentialFilePath={TestHub.TempFile("credentials.json")}",
        ]));
    }

    [Fact]
    public async Task Pair_saves_the_credentials_the_hub_issues_and_keeps_the_installation_id()
    {
        // Port 0 lets the OS choose a free loopback port, and hub.Urls gives the address actually
        // bound once the app has started.
        await using var hub = HubStandIn.Create(["--urls", "http://127.0.0.1:0", "--pairing-code", "GOOD-CODE"]);
        await hub.StartAsync();
        var hubUrl = hub.Urls.First();
        var credentialFile = TestHub.TempFile("credentials.json");
        string[] Pair(string code) => ["pair", code, "--hub-url", hubUrl, $"--Agent:CredentialFilePath={credentialFile}"];

        // Exit codes: 2 when the pairing code is missing, 1 when the hub refuses the code, and 0
        // on success.
        Assert.Equal(2, await Program.Main(["pair", "--hub-url", hubUrl, $"--Agent:CredentialFilePath={credentialFile}"]));
        Assert.Equal(1, await Program.Main(Pair("WRONG")));
        // A refused code must write no credential file, which also means the first good pairing
        // starts from nothing.
        Assert.False(File.Exists(credentialFile));

        Assert.Equal(0, await Program.Main(Pair("GOOD-CODE")));
        var first = JsonDocument.Parse(File.ReadAllText(credentialFile)).RootElement;
        Assert.Equal("stub-tenant", first.GetProperty("tenantId").GetString());
        Assert.EndsWith("/agent", first.GetProperty("hubWebSocketUrl").GetString());

        // Pairing a second time replaces the device token but keeps the installation id, so the
        // device keeps one identity across repairs.
        Assert.Equal(0, await Program.Main(Pair("GOOD-CODE")));
        var second = JsonDocument.Parse(File.ReadAllText(credentialFile)).RootElement;
        Assert.NotEqual(first.GetProperty("deviceToken").GetString(), second.GetProperty("deviceToken").GetString());
        Assert.Equal(first.GetProperty("installationId").GetString(), second.GetProperty("installationId").GetString());
    }

    [Fact]
    public void Default_credential_path_is_absolute_under_local_data_even_when_that_folder_is_missing()
    {
        // The folder under the temp directory is deliberately never created; the test expects the
        // full path anyway.
        var dataHome = Path.Combine(Directory.CreateTempSubdirectory("agent-test").FullName, "missing", "share");
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // On Linux, .NET resolves the local application data folder from XDG_DATA_HOME, so setting
        // it moves the default credential path into the temp tree.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        try
        {
            // Building the host without starting it is enough to resolve the credential store and
            // read its path.
            using var host = Program.CreateBuilder([]).Build();
            Assert.Equal(Path.Combine(dataHome, "Syrinix", "TallyConnector", "credentials.json"),
                host.Services.GetRequiredService<ICredentialStore>().FilePath);
        }
        finally
        {
            // Environment variables are process-wide, so the old value is restored even when the
            // assertion fails.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        }
    }
}
