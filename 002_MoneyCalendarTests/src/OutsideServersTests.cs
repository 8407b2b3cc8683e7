/*
 * Runs the program's own network clients against the local servers, which the shared class fixture
 * starts and points them at. Licence activation comes back as not found and the program stays
 * free. The currency list arrives from the rates server, a newer update is found and its installer
 * downloaded, and a posted feedback report lands as a JSON file in the fixture's reports folder.
 */
using System.Text.Json;
using Money_Calendar.Licensing;
using Money_Calendar.Models;
using Money_Calendar.Services;

namespace Money_Calendar.Tests;

/// <summary>
/// The program's own clients against the stand-in servers.
/// </summary>
public sealed class OutsideServersTests(StandInServers servers) : IClassFixture<StandInServers>
{
    [Fact]
    public async Task ActivationIsRefusedAndTheProgramStaysFree()
    {
        var result = await LicenseManager.Activate("user@example.com", "ABCD-EFGH-1234", ProductInfo.AppVersion, Properties.Resources.AppCodeName);

        // Running is the answer for a key that was not found.
        Assert.Equal(SyncResult.SyncStatus.Running, result?.Status);
        // IsPro is read only after Refresh, so the check covers the licence state as reloaded once
        // activation was refused.
        LicenseStateService.Shared.Refresh();
        Assert.False(LicenseStateService.Shared.IsPro);
    }

    [Fact]
    public async Task CurrencyListComesFromTheRatesServer()
    {
        var currencies = await ExchangeRateNetworkService.FetchApiCurrenciesAsync();

        Assert.Contains(currencies, c => c.Code == "EUR" && c.Name == "Euro" && c.Symbol == "€");
    }


    [Fact]
    public async Task NewerUpdateIsFoundAndDownloadedWithItsHashChecked()
    {
        var update = await AppUpdateService.CheckAsync();

        Assert.NotNull(update);
        // This holds only while the release data served carries a version above the running
        // CurrentVersion.
        Assert.True(Version.Parse(update.Version) > AppUpdateService.CurrentVersion);
        // The hash of the first package must be exactly 64 lowercase hexadecimal digits.
        Assert.Matches("^[0-9a-f]{64}$", update.Packages[0].FileHash);
        var installer = await AppUpdateService.DownloadAndExtractInstallerAsync(update, new Progress<double>());
        Assert.EndsWith(".exe", installer);
        Assert.True(File.Exists(installer));
    }

    [Fact]
    public async Task FeedbackReportArrives()
    {
        // The GUID makes the title unique, so only the file written by this call can match the
        // search below.
        var title = $"Test feedback {Guid.NewGuid():N}";

        var sent = await FeedbackService.SendAsync(new FeedbackReport { FeedbackTitle = title, FeedbackTagItem = "IDEA" });

        Assert.True(sent);
        var stored = Directory.GetFiles(Path.Combine(servers.ReportsFolder, "feedback"));
        // Each stored file is parsed as JSON, and its title property is compared with the one
        // sent.
        Assert.Contains(stored, file => JsonDocument.Parse(File.ReadAllText(file)).RootElement.GetProperty("title").GetString() == title);
    }
}
