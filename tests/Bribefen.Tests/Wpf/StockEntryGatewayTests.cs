/*
 * Checks that StockEntryGateway, with the API enabled, sends document lookups given null text
 * through the API client instead of failing earlier. The client's 401 on a missing session shows
 * that each call reached it.
 */
using System.Net;
using Bribefen.Infrastructure.Database;
using Bribefen.Infrastructure.Repositories;
using Bribefen.Infrastructure.Services;
using Bribefen.WPF.Services;
using Microsoft.Extensions.Configuration;

namespace Bribefen.Tests.Wpf;

public class StockEntryGatewayTests
{
    [Fact]
    public async Task Online_lookups_with_no_text_reach_the_api_client()
    {
        // The database connection names no server and the API address points at a closed local
        // port; neither is reached in this test.
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:Bribefen"] = "Server=none;Database=none;",
            ["Api:Enabled"] = "true",
            ["Api:BaseUrl"] = "https://127.0.0.1:1"
        }).Build();
        var store = new ApiSessionStore();
        // No session, so AuthenticatedApiClient refuses each call at once.
        store.Clear();
        using var client = new AuthenticatedApiClient(new ApiClientSettings(config), store);
        // The gateway holds both a repository and an API service; the 401 from the client shows
        // these calls took the API path.
        var gateway = new StockEntryGateway(new StockEntryRepository(new DbContext(config)), new StockEntryApiService(client));

        // With no session the client refuses with 401 before any request is sent, so each call
        // got as far as building its address from the missing text.
        foreach (var call in new Func<Task>[]
                 {
                     () => gateway.GetDocumentsAsync(true, null, null, 10, StockEntryRepository.DomesticPurchaseType),
                     () => gateway.FindValidatedDocumentsAsync(null),
                     () => gateway.FindDuplicateSupplierInvoiceAsync(null, 1, 0, 2026, StockEntryRepository.DomesticPurchaseType)
                 })
            Assert.Equal(HttpStatusCode.Unauthorized, (await Assert.ThrowsAsync<ApiRequestException>(call)).StatusCode);
    }
}
