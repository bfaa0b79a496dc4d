/*
 * Runs a background loop that serves a named pipe one client at a time. After each connection it
 * writes a fixed string, reads a URL name and a query string, brings the main window to the front
 * and, for "oAuth", hands the parsed query to AuthService.ExchangeToken. Start launches the loop
 * with a fresh cancellation token, and Stop cancels it; the loop exits once the cancellation
 * surfaces as OperationCanceledException.
 */
using Serilog;
using System;
using System.Collections.Specialized;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using FenvaTia.NET.Utils;

namespace FenvaTia.NET.Services;

internal class URLSchemeService
{
    private NamedPipeServerStream? Pipe { get; set; }
    private Task? ListenerTask { get; set; }
    private CancellationTokenSource? ListenerTaskCancel { get; set; }

    public void Start()
    {
        ListenerTaskCancel = new CancellationTokenSource();
        CancellationToken token = ListenerTaskCancel.Token;
        ListenerTask = Task.Run(() => HandleListener(token), token);
    }

    public void Stop()
    {
        ListenerTaskCancel?.Cancel();
        ListenerTask = null;
    }

    private async Task HandleListener(CancellationToken token)
    {
        while (true)
        {
            // A new pipe is created each round because the previous one is disposed in finally;
            // the limit of 1 allows one server instance at a time.
            Pipe = new NamedPipeServerStream(Definitions.URL_SCHEME_PIPE_NAME, PipeDirection.InOut, 1);

            try
            {
                await Pipe.WaitForConnectionAsync(token);

                StringStream ss = new(Pipe);

                // Strings move length-prefixed through StringStream: one is written, then two are
                // read, in that order.
                ss.WriteString(Definitions.URL_SCHEME_PIPE_SECRET);

                string appURL = ss.ReadString();
                string appQueryStr = ss.ReadString();

                Pipe.Close();

                Log.Debug("Handling URL var://{url}?{query}", appURL, appQueryStr);

                // WPF windows must be touched on the UI thread, while this loop runs on a
                // thread-pool thread.
                Application.Current.Dispatcher.Invoke(static () =>
                {
                    Application.Current.MainWindow.Activate();
                });

                NameValueCollection query = HttpUtility.ParseQueryString(appQueryStr);

                // Any other URL name is logged above and otherwise ignored.
                switch (appURL)
                {
                    case "oAuth":
                        if (App.AuthService != null)
                        {
                            await App.AuthService.ExchangeToken(query);
                        }
                        break;
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception e)
            {
                Log.Warning(e, "Error handling URL");
            }
            finally
            {
                Pipe.Dispose();
            }
        }
    }
}
