using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace ObbeTra.Service;

/// <summary>Reports an unhandled or unobserved task exception to the API, when paired. Never throws.</summary>
public static class ClientErrorReporter
{
    public static void Install(AgentConfig config)
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Report(config, e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) => Report(config, e.Exception);
    }

    /// <summary>POSTs {message, detail, version} to the child's client-errors. Synchronous, since the
    /// process may end as soon as an unhandled-exception handler returns.</summary>
    public static void Report(AgentConfig config, Exception? error)
    {
        if (error is null || !config.IsComplete) return;
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri(config.ApiBaseUrl), Timeout = TimeSpan.FromSeconds(10) };
            using var req = new HttpRequestMessage(HttpMethod.Post, $"/v1/children/{config.ChildId}/client-errors");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", config.DeviceToken);
            req.Content = JsonContent.Create(new
            {
                message = error.Message,
                detail = error.ToString(),
                version = typeof(ClientErrorReporter).Assembly.GetName().Version?.ToString(),
            });
            http.Send(req).Dispose();
        }
        catch { /* never throws: a crash report must not cause another */ }
    }
}
