/*
 * Boots the WPF application: it sets up logging and two global exception handlers, loads
 * appsettings.json, registers repositories and API services in a dependency-injection container
 * exposed through the static Services property, and then picks the first window. A stored API
 * session whose tenant code matches the configured one goes straight to ShellWindow. Otherwise,
 * when the API is disabled, the local SQL schema is ensured first, and a failure there shuts the
 * app down with exit code 1. An optional DevMode auto-login can still reach ShellWindow, and every
 * other path ends at LoginWindow; OnExit flushes the log.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Bribefen.Application.Session;
using Bribefen.Infrastructure.Database;
using Bribefen.Infrastructure.Logging;
using Bribefen.Infrastructure.Repositories;
using Bribefen.Infrastructure.Services;
using Bribefen.WPF.Services;
using Bribefen.WPF.Views;

namespace Bribefen.WPF;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Holds null until OnStartup builds the provider, despite the null! initializer, so anything
    /// reading it earlier gets null.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Runs before the handlers are attached, so their Log calls have a configured logger.
        LogSetup.Configure();
        // Catches exceptions raised on the UI dispatcher and shows the exception type, message,
        // direct inner exception and the top of the stack trace.
        DispatcherUnhandledException += (_, ex) =>
        {
            var inner = ex.Exception.InnerException;
            Log.Error(ex.Exception, "Unhandled UI exception");
            // The stack trace is split on '\n' and at most eight lines are rejoined; a null
            // StackTrace makes the whole expression null, which the interpolation prints as
            // nothing.
            MessageBox.Show(
                $"Lloji: {ex.Exception.GetType().FullName}\n\n{ex.Exception.Message}" +
                (inner != null ? $"\n\nCaused by: {inner.GetType().Name}: {inner.Message}" : "") +
                $"\n\n--- Stack Trace ---\n{ex.Exception.StackTrace?.Split('\n').Take(8).Aggregate((a, b)=>a+"\n"+b)}",
                "Gabim — BRIBEFEN 6.0", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the application running after the message box
            // closes.
            ex.Handled = true;
        };
        // Covers exceptions from other threads; this event cannot mark them handled, so the
        // process still terminates after the message box.
        AppDomain.CurrentDomain.UnhandledException += (_, ex) =>
        {
            Log.Error("Fatal: {Ex}", ex.ExceptionObject);
            MessageBox.Show($"Gabim fatal:\n\n{ex.ExceptionObject}", "Gabim Fatal", MessageBoxButton.OK, MessageBoxImage.Error);
        };

        // The file is required (optional is false), so a missing appsettings.json throws here,
        // before any handler-free window or container exists.
        var config = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", false)
            .Build();

        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(config);
        services.AddSingleton<ApiClientSettings>();
        services.AddSingleton<DbContext>();
        services.AddSingleton<SqlMigrator>();

        // Repositories / services
        services.AddScoped<AuthRepository>();
        // No scope is ever created here, so a scoped service resolved directly from Services, like
        // AuthenticationCoordinator below, is held by the root provider.
        services.AddScoped<MetadataRepository>();
        services.AddScoped<ProductRepository>();
        services.AddScoped<CustomerRepository>();
        services.AddScoped<SupplierRepository>();
        services.AddScoped<WarehouseRepository>();
        services.AddScoped<SalesRepository>();
        services.AddScoped<SalesGateway>();
        services.AddScoped<WholesaleRepository>();
        services.AddScoped<WholesaleGateway>();
        services.AddScoped<StockEntryRepository>();
        services.AddScoped<StockEntryGateway>();
        services.AddScoped<ExpenseRepository>();
        services.AddScoped<ExpenseGateway>();
        services.AddScoped<StockCorrectionRepository>();
        services.AddScoped<TransferRepository>();
        services.AddScoped<InternalExitRepository>();
        services.AddScoped<PurchaseOrderRepository>();
        services.AddScoped<PriceListRepository>();
        services.AddScoped<VatChangeRepository>();
        services.AddScoped<ArticleImportRepository>();
        services.AddScoped<ReportRepository>();
        services.AddScoped<LedgerRepository>();
        services.AddScoped<InvoiceImportTemplateRepository>();
        services.AddScoped<InvoiceImportCacheRepository>();
        services.AddScoped<InvoiceSupplierInstructionRepository>();
        services.AddScoped<AuthService>();

        // Singletons, so the session store read below is the same instance the API clients use.
        services.AddSingleton<ApiAuthClient>();
        services.AddSingleton<ApiSessionStore>();
        services.AddSingleton<AuthenticatedApiClient>();
        services.AddScoped<StoreApiService>();
        services.AddScoped<CustomerApiService>();
        services.AddScoped<SupplierApiService>();
        services.AddScoped<MetadataApiService>();
        services.AddScoped<ProductApiService>();
        services.AddScoped<StockEntryApiService>();
        services.AddScoped<SalesApiService>();
        services.AddScoped<WholesaleApiService>();
        services.AddScoped<ExpenseApiService>();
        services.AddScoped<AuthenticationCoordinator>();
        services.AddScoped<InvoiceImportService>();
        services.AddScoped<InvoiceTemplateImportService>();
        services.AddScoped<PriceListImportService>();
        Services = services.BuildServiceProvider();

        var apiSettings = Services.GetRequiredService<ApiClientSettings>();
        // Current is null when no session is stored, which skips the fast path.
        var storedSession = Services.GetRequiredService<ApiSessionStore>().Current;
        // The tenant comparison ignores case, so "abc" and "ABC" match; the stored session is
        // reused only when the API is enabled.
        if (apiSettings.Enabled &&
            storedSession is not null &&
            // Bearer token is machine (= tenant) bound; if user switches TenantCode,
            // old token is no longer valid → fall through to LoginWindow.
            string.Equals(storedSession.TenantCode, apiSettings.TenantCode, StringComparison.OrdinalIgnoreCase))
        {
            // Rebuilds UserSession from the stored fields without contacting the server; the last
            // argument is an empty string.
            UserSession.Login(
                storedSession.OperatoriId,
                storedSession.OperatorName,
                storedSession.DyqaniId,
                storedSession.StoreName,
                storedSession.Role,
                string.Empty);
            // Returning here skips both the schema check and the DevMode login.
            new ShellWindow().Show();
            return;
        }

        // The schema is ensured only when the API is disabled; with the API enabled but no
        // matching session, this block is skipped.
        if (!apiSettings.Enabled)
        {
            try
            {
                Services.GetRequiredService<SqlMigrator>().EnsureSchema();
            }
            catch (System.Exception ex)
            {
                Log.Error(ex, "Schema migration failed on startup.");
                MessageBox.Show(
                    "Ndodhi një gabim gjatë inicializimit të bazës së të dhënave:\n\n" +
                    ex.Message + "\n\nKontrolloni lidhjen me SQL Server.",
                    "Gabim — BRIBEFEN 6.0", MessageBoxButton.OK, MessageBoxImage.Error);
                // Shutdown(1) followed by return leaves no window opened.
                Shutdown(1);
                return;
            }
        }

        // DevMode auto-login: if DevMode:AutoLogin=true, skip LoginWindow and
        // try logging in with the configured credentials. On success open
        // ShellWindow; on failure fall through to LoginWindow so the user can
        // still log in manually. OFF by default — controlled by appsettings only.
        var devSection = config.GetSection("DevMode");
        // AutoLogin must parse as a boolean true; a missing value or text like "yes" leaves
        // auto-login off.
        if (bool.TryParse(devSection["AutoLogin"], out var auto) && auto)
        {
            try
            {
                var coordinator = Services.GetRequiredService<AuthenticationCoordinator>();
                // A missing or non-numeric DyqaniId leaves storeId at 0, which is still passed to
                // LoginAsync.
                int.TryParse(devSection["DyqaniId"], out var storeId);
                // Blocks the UI thread until login completes; the login runs on the thread pool so
                // its awaits do not wait for the blocked UI thread. GetResult rethrows the original
                // exception, which the catch below handles.
                var result = Task.Run(() => coordinator
                    .LoginAsync(devSection["Username"] ?? "", devSection["Password"] ?? "", storeId, false))
                    .GetAwaiter().GetResult();
                // On a failed result the warning below is logged and control falls through to
                // LoginWindow.
                if (result.Succeeded)
                {
                    new ShellWindow().Show();
                    return;
                }
                Serilog.Log.Warning("DevMode auto-login failed: {Message}. Falling back to LoginWindow.", result.Message);
            }
            catch (System.Exception ex)
            {
                Serilog.Log.Error(ex, "DevMode auto-login threw — falling back to LoginWindow.");
            }
        }

        // Reached when no stored session matched, the schema step succeeded or was skipped, and
        // auto-login was off, failed or threw.
        new LoginWindow().Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Flushes buffered log events before the process ends.
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
