using System.Net;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Belvafen.Agent.Core;
using Belvafen.Agent.Core.Backend;
using Belvafen.Agent.Core.Ipc;
using Belvafen.Agent.Core.Update;
using Belvafen.Agent.Service;

namespace Belvafen.Agent.Tests;

/// <summary>The rules the service's jobs rest on: its state, the credential, and the update checks.</summary>
public class ServiceRulesTests
{
    [Fact]
    public void RemovalClearsTheDeviceAndOnlyTheRejectedStateCarriesIt()
    {
        var state = new AgentStateHolder();
        state.Set(AgentState.Connected, deviceId: 7, lastHeartbeatAt: DateTimeOffset.UnixEpoch);
        state.Set(AgentState.Offline, message: "Can't reach Belvafen.");
        Assert.Equal(7, state.Current.DeviceId);
        Assert.Equal(DateTimeOffset.UnixEpoch, state.Current.LastHeartbeatAt);

        state.Set(AgentState.Rejected, message: "removed", removed: true);
        Assert.True(state.Current.Removed);
        Assert.Null(state.Current.DeviceId);

        state.Set(AgentState.Enrolling);
        Assert.False(state.Current.Removed);
    }

    [Fact]
    public void ReofferingTheSameUpdateKeepsItsProgress()
    {
        var state = new AgentStateHolder();
        var offer = new AgentUpdate("2.0.0", "notes", false, "https://x/a.msi", "ab");
        state.SetUpdate(offer);
        state.SetUpdateStage(UpdateStages.Downloading);
        state.SetUpdate(offer);
        Assert.Equal(UpdateStages.Downloading, state.Current.UpdateStage);
        Assert.True(state.Current.UpdateInstallable);
        state.SetUpdate(offer with { Version = "2.0.1", Sha256 = null });
        Assert.Null(state.Current.UpdateStage);
        Assert.False(state.Current.UpdateInstallable);
    }

    [Theory]
    [InlineData("email", "x", "doesn't match this Member ID")]
    [InlineData("member_id", "x", "Member ID isn't right")]
    [InlineData("detail", "Ensure this field has at least 8 characters.", "Member ID isn't right")]
    [InlineData("detail", "This member is no longer active.", "doesn't work any more")]
    [InlineData("detail", "", "That didn't work")]
    public void RefusalsAreToldInThePlainestWords(string field, string server, string expected) =>
        Assert.Contains(expected, EnrollmentMessages.ForRefusal(field, server));

    [Fact]
    public void TriedCredentialIsHiddenUntilSubmittedAgain()
    {
        var dir = CoreRulesTests.TempDir();
        var options = new OptionsMonitorStub(new AgentOptions { MemberEmail = "cfg@x.example", MemberId = "ZM-1111-2222" });
        var source = new MemberCredentialSource(options, NullLogger<MemberCredentialSource>.Instance, dir);
        Assert.Equal("ZM-1111-2222", source.Current()!.MemberId);

        source.SubmitPending(" a@x.example ", "ZM-4K7M-2QXP");
        var typed = source.Current()!;
        Assert.Equal(("a@x.example", "ZM-4K7M-2QXP"), (typed.Email, typed.MemberId));
        Assert.Equal(1, source.Submissions);

        source.Consume(typed);
        Assert.False(File.Exists(Path.Combine(dir, "pending-credential.json")));
        Assert.Equal("ZM-1111-2222", source.Current()!.MemberId);
        source.ConsumeAnyPresent();
        Assert.Null(source.Current());

        source.SubmitPending("a@x.example", "ZM-4K7M-2QXP");
        Assert.NotNull(source.Current());
    }

    [Theory]
    [InlineData(AuthenticodeSignatureCheck.Ok, "AB12", true)]
    [InlineData(AuthenticodeSignatureCheck.CertEUntrustedRoot, "ab:12", true)]
    [InlineData(AuthenticodeSignatureCheck.Ok, "FFFF", false)]
    [InlineData(AuthenticodeSignatureCheck.CertERevoked, "AB12", false)]
    [InlineData(AuthenticodeSignatureCheck.TrustENoSignature, null, false)]
    public void OnlyOurPinnedCertificateWithAUsableChainPasses(int trust, string? thumbprint, bool ok) =>
        Assert.Equal(ok, AuthenticodeSignatureCheck.Evaluate(new SignatureInspection(trust, thumbprint, "CN=x"), ["AB12"]).Ok);

    [Theory]
    [InlineData("1.2.3", "installer", null, null)]
    [InlineData("1.2.3", "other bytes", null, "safety check")]
    [InlineData("1.2.3", "installer", 3L, "didn't download completely")]
    [InlineData("../1", "installer", null, "version number isn't valid")]
    public async Task DownloadedInstallerIsCheckedBeforeItIsKept(string version, string served, long? size, string? error)
    {
        var dir = CoreRulesTests.TempDir();
        var http = new HttpClient(new Serve(served)) { BaseAddress = new Uri("http://127.0.0.1:1/") };
        var signature = new CountingSignature();
        var downloader = new UpdateDownloader(new BackendClient(http), signature);
        var offer = new AgentUpdate(version, "", false, "/files/a.msi",
            Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData("installer"u8)), size);

        if (error is null)
        {
            var path = await downloader.DownloadAsync(offer, "token", dir, CancellationToken.None);
            Assert.Equal("installer", File.ReadAllText(path));
            Assert.Equal(1, signature.Checked);
            return;
        }
        var ex = await Assert.ThrowsAsync<UpdateException>(() => downloader.DownloadAsync(offer, "token", dir, CancellationToken.None));
        Assert.Contains(error, ex.Message);
        Assert.Empty(Directory.GetFiles(dir));
        Assert.Equal(0, signature.Checked);
    }

    private sealed class Serve(string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) });
    }

    private sealed class CountingSignature : IInstallerSignatureCheck
    {
        public int Checked;
        public void Verify(string path) => Checked++;
    }

    private sealed class OptionsMonitorStub(AgentOptions value) : IOptionsMonitor<AgentOptions>
    {
        public AgentOptions CurrentValue => value;
        public AgentOptions Get(string? name) => value;
        public IDisposable? OnChange(Action<AgentOptions, string?> listener) => null;
    }
}
