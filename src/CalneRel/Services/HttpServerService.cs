/*
 * Runs a small HTTP/1.1 server over TcpListener that takes sale and receipt requests, routes them
 * by path, and answers with a JSON response before closing the connection. StartAsync binds a
 * ServerGeneration (listener, shutdown token, concurrency gate) and starts ListenForRequests. That
 * loop hands each accepted client to ProcessClient on the thread pool and records its task in
 * _inFlight so StopAsync can drain it. ProcessClient reads the request head through
 * HttpRequestReader, then sends /v1 routes to the connector intake and /test and /sendJson to the
 * legacy handlers. StartAsync and StopAsync are serialized by one gate, and a stopped generation
 * must be fully drained before another can start.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Maui.Controls;
using Microsoft.Extensions.DependencyInjection;
using CalneRel.Models.Fiscal;
using CalneRel.Services.Interfaces;
using CalneRel.Models.JsonReceipt;
using CalneRel.ViewModels;
using CalneRel.Services.Connector;

namespace CalneRel.Services
{
    /// <summary>
    /// Implementation of HTTP server service for receiving JSON receipts
    /// </summary>
    public class HttpServerService : IHttpServerService
    {
        /// <summary>
        /// Preference key for the shared API token; IsAuthorizedAsync rereads it on every /sendJson
        /// request, and StartAsync requires it to be non-blank before LAN exposure is allowed.
        /// </summary>
        private const string TokenPrefKey = "pos.api_token";
        /// <summary>
        /// Preference key asking the listener to bind all interfaces instead of loopback; it takes
        /// effect only at StartAsync, and only when a token is also set.
        /// </summary>
        private const string ExposeLanPrefKey = "connector.http.expose_lan";
        /// <summary>
        /// Added as message or note to each result ProcessLegacyJsonAsync returns, so legacy
        /// callers see the migration path.
        /// </summary>
        private const string LegacyV0Migration = "legacy-v0: migrate to POST /v1/sale (canonical SaleCommandV1).";
        /// <summary>
        /// Body limit of 1 MiB (1,048,576 bytes) passed to HttpRequestReader;
        /// WriteFramingErrorAsync maps BodyTooLarge to 413.
        /// </summary>
        private const int MaxRequestBytes = 1_048_576;
        /// <summary>
        /// Header block limit of 32 KiB (32,768 bytes) for HttpRequestReader; HeaderTooLarge maps
        /// to 431.
        /// </summary>
        private const int MaxHeaderBytes = 32 * 1024;
        /// <summary>
        /// Size given to each generation's ClientGate; when TryAcquire fails, the connection is
        /// answered 503 by RejectBusyAsync instead of being processed.
        /// </summary>
        private const int MaxConcurrentClients = 64;
        /// <summary>
        /// Per-connection budget applied to reading the request and to the /v1 intake calls; legacy
        /// processing and response writes don't take the token.
        /// </summary>
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// How long StopAsync waits for already accepted requests to finish before WaitAsync throws
        /// TimeoutException.
        /// </summary>
        private static readonly TimeSpan DrainTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Serializes StartAsync and StopAsync so only one lifecycle change touches _generation,
        /// IsRunning and the URLs at a time.
        /// </summary>
        private readonly SemaphoreSlim _lifecycleGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Used as a concurrent set of running client tasks (the byte value is ignored);
        /// ActiveRequests is its count, and StopAsync waits on a snapshot of its keys.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<Task, byte> _inFlight =
            new System.Collections.Concurrent.ConcurrentDictionary<Task, byte>();
        /// <summary>
        /// The live listener generation; non-null from a successful start until StopAsync has
        /// drained and disposed it, which is why StartAsync refuses to start while it is set.
        /// </summary>
        private ServerGeneration? _generation;
        /// <summary>
        /// Decided once per StartAsync; besides choosing the bind address, it makes
        /// IsAuthorizedAsync refuse requests when no token is configured.
        /// </summary>
        private bool _exposedOnLan;
        private readonly IJsonReceiptParser _jsonParser;
        private readonly IPreferencesService _preferences;
        /// <summary>
        /// Optional in the constructor, but the /v1 handlers dereference it with !, so those routes
        /// need it registered.
        /// </summary>
        private readonly IConnectorHttpIntake? _connectorIntake;

        public int ActiveRequests => _inFlight.Count;

        public bool IsRunning { get; private set; }
        public string ServerUrl { get; private set; } = "";
        public string LocalNetworkUrl { get; private set; } = "";
        public bool IsLanExposed => _exposedOnLan;

        /// <summary>
        /// Raised from the request-processing task on the thread pool, not the UI thread, after a
        /// /sendJson body has been parsed, whether or not it was valid.
        /// </summary>
        public event EventHandler<JsonReceiptReceivedEventArgs>? JsonReceiptReceived;
        /// <summary>
        /// Raised for each request to /test, with any method, before the reply is written.
        /// </summary>
        public event EventHandler<TestConnectionEventArgs>? TestConnectionRequested;

        public HttpServerService(
            IJsonReceiptParser jsonParser,
            IPreferencesService preferences,
            IConnectorHttpIntake? connectorIntake)
        {
            _jsonParser = jsonParser;
            _preferences = preferences;
            _connectorIntake = connectorIntake;
        }

        /// <summary>
        /// Checks the X-TELRADOR-Token header against the stored token. With no token stored, a
        /// loopback-only server lets the request through and a LAN-exposed one refuses it. With a
        /// token stored, the header must match byte for byte. Any exception, such as a failing
        /// preferences read, denies access.
        /// </summary>
        private async Task<bool> IsAuthorizedAsync(IReadOnlyDictionary<string, string> headers)
        {
            try
            {
                var expectedToken = await _preferences.GetAsync(TokenPrefKey, "");
                if (string.IsNullOrWhiteSpace(expectedToken))
                    return !_exposedOnLan;

                // Header names match case-insensitively; when none matches, FirstOrDefault yields
                // a default pair whose Value is null, which the next check rejects.
                var presentedToken = headers.FirstOrDefault(h =>
                    string.Equals(h.Key, "X-TELRADOR-Token", StringComparison.OrdinalIgnoreCase)).Value;
                if (string.IsNullOrEmpty(presentedToken)) return false;

                var presentedBytes = Encoding.UTF8.GetBytes(presentedToken);
                var expectedBytes = Encoding.UTF8.GetBytes(expectedToken);
                // FixedTimeEquals takes time dependent only on length, so comparing equal-length
                // buffers this way doesn't reveal how many leading bytes matched; a length
                // mismatch returns false first.
                return presentedBytes.Length == expectedBytes.Length &&
                       System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                           presentedBytes, expectedBytes);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Binds the first free port from port through port+4 (for 8080: 8080, 8081, … 8084) and
        /// starts the accept loop on it. If all five binds fail, it returns normally with IsRunning
        /// false, so callers must check IsRunning. Calling it while already running does nothing.
        /// </summary>
        public async Task StartAsync(int port = 8080)
        {
            await _lifecycleGate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (IsRunning) return;
                // A generation left behind by a StopAsync whose waits timed out blocks restarting
                // until a later StopAsync completes the cleanup.
                if (_generation != null)
                    throw new InvalidOperationException(
                        "The previous HTTP listener generation has not stopped completely.");
                var exposeRequested = await _preferences.GetAsync(ExposeLanPrefKey, false);
                var bearer = await _preferences.GetAsync(TokenPrefKey, "");
                // LAN exposure needs both the preference and a non-blank token; otherwise the
                // server falls back to loopback even when exposure was requested.
                _exposedOnLan = exposeRequested && !string.IsNullOrWhiteSpace(bearer);
                if (exposeRequested && !_exposedOnLan)
                    System.Diagnostics.Debug.WriteLine(
                        "[HTTP SERVER] LAN exposure was requested, but an API token is not configured. " +
                        "Serving in loopback-only mode until a token is saved.");
                var listenAddress = _exposedOnLan ? IPAddress.Any : IPAddress.Loopback;

                for (int i = 0; i < 5; i++)
                {
                    var currentPort = port + i;
                    TcpListener? listener = null;
                    ServerGeneration? generation = null;
                    try
                    {
                        listener = new TcpListener(listenAddress, currentPort);
                        listener.Start();
                        generation = new ServerGeneration(listener, MaxConcurrentClients);

                        if (_exposedOnLan)
                        {
                            // + stands for all interfaces; LocalNetworkUrl holds the concrete
                            // address to give other devices.
                            ServerUrl = $"http://+:{currentPort}/";
                            LocalNetworkUrl = $"http://{GetLocalIPAddress()}:{currentPort}";
                            System.Diagnostics.Debug.WriteLine(
                                $"[HTTP SERVER] LAN-exposed on {listenAddress}:{currentPort}. LocalNetworkUrl={LocalNetworkUrl}");
                        }
                        else
                        {
                            ServerUrl = $"http://127.0.0.1:{currentPort}/";
                            LocalNetworkUrl = $"http://127.0.0.1:{currentPort}";
                        }

                        _generation = generation;
                        IsRunning = true;
                        // The loop gets this generation directly rather than reading _generation,
                        // so each loop stays bound to its own listener, token and gate.
                        generation.AcceptLoop = Task.Run(() => ListenForRequests(generation));
                        return;
                    }
                    catch (Exception bindEx)
                    {
                        System.Diagnostics.Debug.WriteLine(
                            $"[HTTP SERVER] Failed to listen on port {currentPort}: {bindEx.Message}");
                        // Once built, the generation owns the listener and its Dispose stops it;
                        // otherwise the listener, possibly already started, is stopped here.
                        generation?.Dispose();
                        if (generation == null)
                        {
                            try { listener?.Stop(); } catch { }
                        }
                        _generation = null;
                    }
                }

                IsRunning = false;
            }
            finally
            {
                _lifecycleGate.Release();
            }
        }

        /// <summary>
        /// Stops accepting, waits up to 5 seconds for the accept loop to exit, then up to
        /// DrainTimeout for requests already accepted, and only then disposes the generation. A
        /// timeout in either wait throws TimeoutException out of this method and leaves _generation
        /// set. Returns at once if nothing was started.
        /// </summary>
        public async Task StopAsync()
        {
            await _lifecycleGate.WaitAsync().ConfigureAwait(false);
            try
            {
                var generation = _generation;
                if (generation == null) return;

                // Clearing the accepting flag before the listener stops lets the accept loop
                // recognize the resulting exception as shutdown and break instead of retrying.
                generation.StopAccepting();
                IsRunning = false;
                if (generation.AcceptLoop != null)
                    await generation.AcceptLoop.WaitAsync(TimeSpan.FromSeconds(5))
                        .ConfigureAwait(false);

                // Clients accepted before shutdown are allowed to finish, subject to
                // each client's existing 30 second timeout. No newly accepted client
                // can register once StopAccepting has closed the generation.
                var snapshot = _inFlight.Keys.ToArray();
                if (snapshot.Length > 0)
                    await Task.WhenAll(snapshot).WaitAsync(DrainTimeout).ConfigureAwait(false);
                if (!_inFlight.IsEmpty)
                    throw new InvalidOperationException(
                        "HTTP requests appeared after the accept loop stopped.");

                // Disposal cancels the shutdown token only now, after the drain, so in-flight
                // requests were not cut short by it.
                generation.Dispose();
                _generation = null;
            }
            finally
            {
                _lifecycleGate.Release();
            }
        }

        /// <summary>
        /// Accept loop for one generation: each accepted connection is either turned away with 503
        /// when the gate is full, or processed on the thread pool and tracked in _inFlight.
        /// Cancellation, disposal, and socket errors after StopAccepting end the loop; other accept
        /// errors are logged and the loop tries again.
        /// </summary>
        private async Task ListenForRequests(ServerGeneration generation)
        {
            var cancellationToken = generation.Shutdown.Token;
            while (!cancellationToken.IsCancellationRequested && generation.IsAccepting)
            {
                TcpClient tcpClient;
                try
                {
                    tcpClient = await generation.Listener.AcceptTcpClientAsync(cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (SocketException) when (!generation.IsAccepting)
                {
                    break;
                }
                catch (Exception ex)
                {
                    if (!generation.IsAccepting)
                        break;
                    System.Diagnostics.Debug.WriteLine(
                        $"[HTTP SERVER] AcceptTcpClientAsync failed: {ex} ActiveRequests={ActiveRequests}");
                    continue;
                }

                // RejectBusyAsync is neither awaited nor tracked, so the loop keeps accepting and
                // StopAsync does not wait for these replies.
                if (!generation.ClientGate.TryAcquire())
                {
                    _ = RejectBusyAsync(tcpClient);
                    continue;
                }

                // The worker waits on this until its task is in _inFlight and the removal
                // continuation is attached. Without it, a fast request could finish and be removed
                // before being added, leaving a completed task in the set for good, inflating
                // ActiveRequests and making StopAsync's final emptiness check throw.
                var registered = new TaskCompletionSource(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                var task = Task.Run(async () =>
                {
                    await registered.Task;
                    try
                    {
                        await ProcessClient(tcpClient, cancellationToken);
                    }
                    finally
                    {
                        // Released in finally, so a throwing or cancelled request still frees its
                        // gate slot.
                        generation.ClientGate.Release();
                    }
                });
                _inFlight[task] = 0;
                // Runs synchronously on completion to drop the finished task from the set,
                // whatever its outcome.
                task.ContinueWith(
                    finished => _inFlight.TryRemove(finished, out _),
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
                registered.SetResult();
            }
        }

        /// <summary>
        /// Writes a 503 without reading the request, then disposes the connection; any I/O failure
        /// is swallowed because the client is being turned away anyway.
        /// </summary>
        private async Task RejectBusyAsync(TcpClient client)
        {
            try
            {
                using (client)
                using (var stream = client.GetStream())
                    await WriteJsonAsync(stream, 503,
                        "{\"outcome\":\"Busy\",\"message\":\"Server is at capacity; retry shortly.\"}");
            }
            catch { }
        }

        /// <summary>
        /// Handles one connection: reads the request head, answers framing errors, routes by exact
        /// path (or the /v1/result/ prefix), and disposes the client on every path. Timeouts and
        /// shutdown end it silently; other exceptions are only logged, so the client may get no
        /// response.
        /// </summary>
        private async Task ProcessClient(TcpClient client, CancellationToken serverToken)
        {
            // Linked to the server's token and cancelled after 30 seconds, so whichever comes
            // first cancels this request's reads and intake calls.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(serverToken);
            timeoutCts.CancelAfter(RequestTimeout);
            var ct = timeoutCts.Token;

            try
            {
                using (client)
                {
                    var clientIP = (client.Client.RemoteEndPoint as IPEndPoint)?.Address.ToString() ?? "unknown";
                    // Taken from the actual socket peer, not from headers; the /v1 handlers pass
                    // it to the intake along with the client IP.
                    var isLoopback = client.Client.RemoteEndPoint is IPEndPoint rep &&
                                     IPAddress.IsLoopback(rep.Address);
                    using var stream = client.GetStream();

                    var reader = new HttpRequestReader(stream, MaxHeaderBytes, MaxRequestBytes);
                    RequestHead head;
                    try
                    {
                        head = await reader.ReadHeadAsync(ct);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }

                    // ConnectionClosed gets no reply; every other non-Ok framing is answered with
                    // a status from WriteFramingErrorAsync.
                    if (head.Framing == HttpFraming.ConnectionClosed)
                        return;
                    if (head.Framing != HttpFraming.Ok)
                    {
                        await WriteFramingErrorAsync(stream, head.Framing);
                        return;
                    }

                    // /test accepts any method and never reads a body; /sendJson must be POST or
                    // it falls through to 404, while /v1 routes leave method checks to their
                    // handlers and the intake.
                    if (head.Path == "/test")
                    {
                        await HandleTest(stream, clientIP);
                    }
                    else if (head.Path == "/v1/sale")
                    {
                        await HandleConnectorSale(stream, reader, head, isLoopback, clientIP, ct);
                    }
                    else if (head.Path == "/v1/handshake")
                    {
                        await HandleConnectorHandshake(stream, reader, head, isLoopback, clientIP, ct);
                    }
                    else if (head.Path.StartsWith("/v1/result/", StringComparison.Ordinal))
                    {
                        // Prefix match: everything after /v1/result/ is treated as the message id.
                        await HandleConnectorResultQuery(stream, head, clientIP, ct);
                    }
                    else if (head.Path == "/sendJson" && string.Equals(head.Method, "POST", StringComparison.OrdinalIgnoreCase))
                    {
                        await HandleLegacySendJson(stream, reader, head, clientIP, ct);
                    }
                    else
                    {
                        await WriteJsonAsync(stream, 404, "{\"success\":false,\"error\":\"Endpoint not found\"}");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Request timeout or server shutdown; the client's token is dead either way.
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[HTTP SERVER] ProcessClient error: {ex}");
            }
        }

        // ---------------------------------------------------------------
        // Connector /v1 endpoints (SaleCommandV1)
        // ---------------------------------------------------------------

        private async Task HandleConnectorSale(
            NetworkStream stream,
            HttpRequestReader reader,
            RequestHead head,
            bool isLoopback,
            string clientIP,
            CancellationToken ct)
        {
            // Sale flow: a declared length is required, the intake's preflight may answer from the
            // head alone, and only then is the body read and passed on with the peer's loopback
            // flag and IP. Intake exceptions become a generic 500; cancellation ends without a
            // reply.
            if (!head.HasContentLength)
            {
                await WriteJsonAsync(stream, 411,
                    "{\"outcome\":\"Validation\",\"message\":\"Content-Length is required.\"}");
                return;
            }

            // A missing Content-Type reaches the intake as null.
            var contentType = head.Headers.TryGetValue("Content-Type", out var ct0) ? ct0 : null;

            // Preflight runs before the body is read.
            var preflight = await _connectorIntake!.PreflightAsync(
                head.Method, contentType, head.ContentLength, head.Headers, ct);
            // A non-null preflight result is the final answer and the body is never read, so
            // unwanted uploads are turned down before any bytes of them are consumed.
            if (preflight != null)
            {
                await WriteJsonAsync(stream, preflight.StatusCode, preflight.Json);
                return;
            }

            // The body! below relies on the reader returning a body whenever framing is Ok.
            var (body, framing) = await reader.ReadBodyAsync(ct);
            if (framing != HttpFraming.Ok)
            {
                await WriteFramingErrorAsync(stream, framing);
                return;
            }

            var apiRequest = new ConnectorHttpRequest(
                head.Method,
                head.Path,
                contentType,
                head.ContentLength,
                head.Headers,
                body!,
                isLoopback,
                clientIP);

            ConnectorHttpResponse response;
            try
            {
                response = await _connectorIntake!.HandleSaleAsync(apiRequest, ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                _ = ex;
                await WriteJsonAsync(stream, 500,
                    "{\"outcome\":\"Failed\",\"message\":\"Internal intake error.\"}");
                return;
            }
            await WriteJsonAsync(stream, response.StatusCode, response.Json);
        }

        private async Task HandleConnectorHandshake(
            NetworkStream stream,
            HttpRequestReader reader,
            RequestHead head,
            bool isLoopback,
            string clientIP,
            CancellationToken ct)
        {
            // Same steps as HandleConnectorSale, with the body handed to HandleHandshakeAsync;
            // only the 500 message differs.
            if (!head.HasContentLength)
            {
                await WriteJsonAsync(stream, 411,
                    "{\"outcome\":\"Validation\",\"message\":\"Content-Length is required.\"}");
                return;
            }

            var contentType = head.Headers.TryGetValue("Content-Type", out var ct0) ? ct0 : null;
            var preflight = await _connectorIntake!.PreflightAsync(
                head.Method, contentType, head.ContentLength, head.Headers, ct);
            if (preflight != null)
            {
                await WriteJsonAsync(stream, preflight.StatusCode, preflight.Json);
                return;
            }

            var (body, framing) = await reader.ReadBodyAsync(ct);
            if (framing != HttpFraming.Ok)
            {
                await WriteFramingErrorAsync(stream, framing);
                return;
            }

            var apiRequest = new ConnectorHttpRequest(
                head.Method, head.Path, contentType, head.ContentLength,
                head.Headers, body!, isLoopback, clientIP);

            ConnectorHttpResponse response;
            try
            {
                response = await _connectorIntake!.HandleHandshakeAsync(apiRequest, ct);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                _ = ex;
                await WriteJsonAsync(stream, 500,
                    "{\"outcome\":\"Failed\",\"message\":\"Internal handshake error.\"}");
                return;
            }
            await WriteJsonAsync(stream, response.StatusCode, response.Json);
        }

        private async Task HandleConnectorResultQuery(
            NetworkStream stream,
            RequestHead head,
            string clientIP,
            CancellationToken ct)
        {
            // Only GET is served here; other methods get 405 before the id is parsed.
            if (!string.Equals(head.Method, "GET", StringComparison.OrdinalIgnoreCase))
            {
                await WriteJsonAsync(stream, 405,
                    "{\"outcome\":\"MethodNotAllowed\",\"message\":\"Only GET is accepted on the result query endpoint.\"}");
                return;
            }

            // For /v1/result/abc the id is abc; /v1/result/ gives an empty id and /v1/result/a/b
            // contains a slash, and both are answered 400.
            var id = head.Path.Substring("/v1/result/".Length);
            if (id.Length == 0 || id.Contains('/'))
            {
                await WriteJsonAsync(stream, 400,
                    "{\"outcome\":\"Validation\",\"message\":\"Expected GET /v1/result/<messageId>.\"}");
                return;
            }

            ConnectorHttpResponse response;
            try
            {
                // No body is read for this route; the intake gets only the id and the headers.
                response = await _connectorIntake!.HandleResultQueryAsync(id, head.Headers, ct);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                _ = ex;
                await WriteJsonAsync(stream, 500,
                    "{\"outcome\":\"Failed\",\"message\":\"Internal result query error.\"}");
                return;
            }
            await WriteJsonAsync(stream, response.StatusCode, response.Json);
        }

        // ---------------------------------------------------------------
        // Legacy /test and /sendJson
        // ---------------------------------------------------------------

        private async Task HandleTest(NetworkStream stream, string clientIP)
        {
            // Raised before the reply, so handlers run on the request task and the response waits
            // until they return.
            TestConnectionRequested?.Invoke(this, new TestConnectionEventArgs
            {
                ClientIP = clientIP,
                Timestamp = DateTime.Now,
                RequestPath = "/test"
            });

            // url is the LocalNetworkUrl set at start; a loopback-only server reports 127.0.0.1.
            var result = new
            {
                success = true,
                data = new
                {
                    message = "Connection successful",
                    url = LocalNetworkUrl,
                    timestamp = DateTime.Now
                }
            };

            await WriteJsonAsync(stream, 200, JsonSerializer.Serialize(result));
        }

        private async Task HandleLegacySendJson(
            NetworkStream stream,
            HttpRequestReader reader,
            RequestHead head,
            string clientIP,
            CancellationToken ct)
        {
            // Legacy flow: length check, token check, body read, then ProcessLegacyJsonAsync
            // yields the status code and the anonymous result object that is serialized as the
            // reply.
            if (!head.HasContentLength)
            {
                await WriteJsonAsync(stream, 411, "{\"success\":false,\"error\":\"Content-Length is required\"}");
                return;
            }

            // Token compare before the body is read.
            if (!(await IsAuthorizedAsync(head.Headers)))
            {
                await WriteJsonAsync(stream, 401, "{\"success\":false,\"error\":\"Unauthorized\"}");
                return;
            }

            var (body, framing) = await reader.ReadBodyAsync(ct);
            if (framing != HttpFraming.Ok)
            {
                await WriteFramingErrorAsync(stream, framing);
                return;
            }

            // Encoding.UTF8 replaces invalid byte sequences with U+FFFD rather than throwing, so a
            // badly encoded body still reaches the parser as text.
            var jsonContent = Encoding.UTF8.GetString(body!);

            var result = await ProcessLegacyJsonAsync(jsonContent, clientIP);
            var statusCode = result.StatusCode;
            var resultObj = result.Result;

            await WriteJsonAsync(stream, statusCode, JsonSerializer.Serialize(resultObj));
        }

        // ---------------------------------------------------------------
        // Legacy v0 processing (JSON receipt path).
        // ---------------------------------------------------------------

        private async Task<(int StatusCode, object Result)> ProcessLegacyJsonAsync(string jsonContent, string clientIP)
        {
            // Carries a /sendJson receipt through parsing, product creation, transaction creation,
            // fiscal submission, snapshot capture, printing, the database update and the PDF
            // fallback. Each outcome maps to a status: 400 for an empty or invalid body, 500 for
            // missing services or failed steps, 503 during update preparation, and 200, 202 or 422
            // for fiscalized, offline or rejected sales. Unexpected exceptions become 500 with the
            // exception message.
            try
            {
                if (string.IsNullOrWhiteSpace(jsonContent))
                    return (400, new { success = false, outcome = "EmptyBody", message = LegacyV0Migration });

                // The name carries local time to the second (yyyyMMdd_HHmmss), so two receipts in
                // the same second share a name.
                var fileName = $"Network_Receipt_{DateTime.Now:yyyyMMdd_HHmmss}";
                var parseResult = await _jsonParser.ParseReceiptContentAsync(jsonContent, fileName);

                JsonReceiptReceived?.Invoke(this, new JsonReceiptReceivedEventArgs
                {
                    JsonContent = jsonContent,
                    ClientIP = clientIP,
                    Timestamp = DateTime.Now,
                    IsValid = parseResult.IsSuccess,
                    Errors = parseResult.Errors,
                    Warnings = parseResult.Warnings
                });

                if (!parseResult.IsSuccess || parseResult.ReceiptData == null)
                    return (400, new { success = false, outcome = "Validation", errors = parseResult.Errors, message = LegacyV0Migration });

                // Services are pulled from the running MAUI app at request time; if the app or its
                // handler isn't ready, every lookup yields null and the request ends with 500.
                var services = Microsoft.Maui.Controls.Application.Current?.Handler?.MauiContext?.Services;
                var productAutoCreateService = services?.GetService<IProductAutoCreateService>();
                var receiptTransactionService = services?.GetService<IReceiptTransactionService>();
                // Printer and database services are optional: without them, printing, the PDF
                // fallback and the final status save are skipped rather than failing the sale.
                var thermalPrinterService = services?.GetService<IThermalPrinterService>();
                var databaseService = services?.GetService<IDatabaseService>();
                var fiscalService = services?.GetService<CalneRel.Services.Interfaces.IFiscalService>();
                if (productAutoCreateService == null || receiptTransactionService == null || fiscalService == null)
                    return (500, new { success = false, outcome = "Failed", message = "Processing services unavailable.", note = LegacyV0Migration });

                // Count the operation so an update cannot be prepared under this sale's writes.
                var updateGate = services?.GetService<CalneRel.Core.Updates.UpdateMaintenanceGate>();
                // Disposed when the method returns, which ends the counted operation on every
                // later path, including exceptions.
                using var maintenanceWork = updateGate?.BeginOperation();
                // The check sits before product creation, so a refusal leaves no partial writes
                // behind.
                if (updateGate != null && maintenanceWork == null)
                    return (503, new { success = false, outcome = "Busy", message = "An update is being prepared; nothing was written.", note = LegacyV0Migration });

                // Creates any missing products for the parsed items; AllProducts is what the
                // transaction is then built from.
                var productResult = await productAutoCreateService.EnsureProductsExistAsync(parseResult.ReceiptData.Items);
                if (!productResult.IsSuccess)
                    return (500, new { success = false, outcome = "Failed", message = "Product creation failed.", note = LegacyV0Migration });

                var transactionResult = await receiptTransactionService.CreateTransactionFromReceiptAsync(
                    parseResult.ReceiptData,
                    productResult.AllProducts,
                    parseResult.FileName);
                if (!transactionResult.IsSuccess || transactionResult.Transaction == null)
                    return (500, new { success = false, outcome = "Failed", message = "Transaction creation failed.", note = LegacyV0Migration });

                var txn = transactionResult.Transaction;
                // Cart items are rebuilt from the saved transaction items for printing and PDF
                // rendering. Product.Price is the net price: with UnitPrice 120 and TaxRate 20 it
                // is 120 / 1.20 = 100, and TaxRate becomes 0.20; with TaxRate 0 the unit price is
                // used unchanged.
                var cartItems = transactionResult.TransactionItems.Select(item => new CartItem
                {
                    Product = new CalneRel.Models.Database.Product
                    {
                        Id = item.ProductId,
                        ProductCode = item.ProductCode,
                        Name = item.ProductName,
                        Price = item.TaxRate > 0 ? item.UnitPrice / (1m + item.TaxRate / 100m) : item.UnitPrice,
                        Unit = item.Unit,
                        TaxRate = item.TaxRate / 100m,
                        TaxRateCode = item.TaxRateCode
                    },
                    Quantity = item.Quantity,
                    UnitPrice = item.UnitPrice,
                    TotalPrice = item.TotalAmount
                }).ToList();

                // fiscalized and offline never both become true; when both stay false, the sale is
                // treated as rejected and ends with 422.
                var fiscalized = false;
                var offline = false;
                string fiscalMessage;
                try
                {
                    var fiscalResponse = await fiscalService.SubmitTransactionAsync(txn);
                    if (fiscalResponse.Success)
                    {
                        fiscalized = true;
                        txn.Status = "Fiscalized";
                        txn.Notes = AppendNote(txn.Notes, $"ATK: {fiscalResponse.Message}");
                        fiscalMessage = fiscalResponse.Message;
                    }
                    else if (fiscalResponse.IsNetworkFailure)
                    {
                        // A network failure keeps the sale as an offline issue, with status
                        // Printed and the IsOffline flag set, even though printing happens later.
                        offline = true;
                        txn.IsOffline = true;
                        txn.Status = "Printed";
                        txn.Notes = AppendNote(txn.Notes, $"Offline at issue: {fiscalResponse.Error}");
                        fiscalMessage = fiscalResponse.Error;
                    }
                    else
                    {
                        txn.Status = "Failed";
                        txn.Notes = AppendNote(txn.Notes, $"ATK Error: {fiscalResponse.Error}");
                        fiscalMessage = fiscalResponse.Error;
                    }
                }
                catch (Exception fiscalException)
                {
                    // A throwing submission is handled like a rejection, with the exception
                    // message as the reply message.
                    txn.Status = "Failed";
                    txn.Notes = AppendNote(txn.Notes, $"Fiscal Error: {fiscalException.Message}");
                    fiscalMessage = fiscalException.Message;
                }

                // Only issued sales (fiscalized or offline) get a sealed snapshot; a missing
                // factory, a false result or an exception each leave a manual review note instead
                // of failing the request.
                if ((fiscalized || offline))
                {
                    var factory = services?.GetService<CalneRel.Services.Printing.IReceiptSnapshotFactory>();
                    var sealedSnapshot = false;
                    try
                    {
                        // Gross unit prices are passed in the same order as the items, one per
                        // item.
                        if (factory != null)
                            sealedSnapshot = await factory.CaptureAsync(
                                txn, transactionResult.TransactionItems,
                                transactionResult.TransactionItems.Select(i => (decimal?)i.UnitPriceGross).ToList(),
                                CalneRel.Core.Fiscal.Document.FiscalDocumentKind.Sale);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"[HTTP SERVER] snapshot capture failed for {txn.TransactionNumber}: {ex.Message}");
                    }
                    if (!sealedSnapshot)
                        txn.Notes = AppendNote(txn.Notes,
                            "MANUAL REVIEW: missing sealed receipt snapshot — the coupon is registered but cannot be rendered from a sealed snapshot.");
                }

                var printed = false;
                // Print failures are logged and leave printed false, which later triggers the PDF
                // fallback.
                if ((fiscalized || offline) && thermalPrinterService != null)
                {
                    try
                    {
                        var printResult = await thermalPrinterService.PrintReceiptAsync(txn, cartItems);
                        printed = printResult.Printed;
                    }
                    catch (Exception printEx)
                    {
                        System.Diagnostics.Debug.WriteLine($"[HTTP SERVER] Print receipt failed for {txn.TransactionNumber}: {printEx.Message}");
                    }
                }

                // Final status: fiscalized and printed becomes Completed; fiscalized but unprinted
                // stays Fiscalized; offline stays Printed; rejected stays Failed.
                if (fiscalized && printed) txn.Status = "Completed";
                else if (!fiscalized && !offline && printed) txn.Status = "Printed";

                if (databaseService != null)
                {
                    // Save errors are swallowed, so the reply reflects the fiscal outcome even
                    // when the status update wasn't stored.
                    txn.ModifiedDate = DateTime.Now;
                    try { await databaseService.UpdateTransactionAsync(txn); } catch { }
                }

                // An issued but unprinted coupon is saved as a PDF instead.
                if (thermalPrinterService != null && (fiscalized || offline) && !printed)
                    await TrySaveCouponPdfAsync(thermalPrinterService, txn, cartItems);

                // Reply codes: 200 when fiscalized, 202 when issued offline (with success false),
                // and 422 when the fiscal service rejected the sale or threw.
                if (fiscalized)
                    return (200, new { success = true, outcome = "Accepted", status = txn.Status, transactionNumber = txn.TransactionNumber, message = fiscalMessage, note = LegacyV0Migration });
                if (offline)
                    return (202, new { success = false, outcome = "Offline", status = txn.Status, transactionNumber = txn.TransactionNumber, message = fiscalMessage, note = LegacyV0Migration });
                return (422, new { success = false, outcome = "Rejected", status = txn.Status, transactionNumber = txn.TransactionNumber, message = fiscalMessage, note = LegacyV0Migration });
            }
            catch (Exception ex)
            {
                return (500, new { success = false, outcome = "Failed", message = ex.Message, note = LegacyV0Migration });
            }
        }

        /// <summary>
        /// Renders the coupon as a PDF and saves it in the Coupons export category as
        /// &lt;TransactionNumber&gt;.pdf without offering to share it; null or empty output saves
        /// nothing, and any exception is only logged.
        /// </summary>
        private static async Task TrySaveCouponPdfAsync(IThermalPrinterService printer, CalneRel.Models.Database.Transaction txn, List<CartItem>? cartItems)
        {
            try
            {
                var pdfBytes = await printer.RenderCouponPdfAsync(txn, cartItems, isReprint: false);
                if (pdfBytes != null && pdfBytes.Length > 0)
                    await ExportShareService.SaveAsync(
                        pdfBytes,
                        txn.TransactionNumber + ".pdf",
                        CalneRel.Core.Export.ExportCategory.Coupons,
                        txn.TransactionNumber,
                        offerShare: false);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[HTTP SERVER] Coupon PDF save failed for {txn.TransactionNumber}: {ex.Message}");
            }
        }

        /// <summary>
        /// Appends a note on a new line unless the same text is already present: existing A plus B
        /// gives A\nB, and adding B again leaves it unchanged. Matching is by substring, so a note
        /// contained in a longer earlier note is also skipped.
        /// </summary>
        private static string AppendNote(string? existing, string note)
        {
            if (string.IsNullOrEmpty(existing)) return note;
            return existing.Contains(note) ? existing : $"{existing}\n{note}";
        }
        private static async Task WriteFramingErrorAsync(NetworkStream stream, HttpFraming framing)
        {
            // The messages are fixed and contain no quotes or backslashes, so concatenating them
            // yields valid JSON without escaping. Any framing value not listed, including Ok,
            // yields 400 Malformed request.
            var (statusCode, message) = framing switch
            {
                HttpFraming.HeaderTooLarge            => (431, "Request header fields too large."),
                HttpFraming.MissingContentLength      => (411, "Content-Length is required."),
                HttpFraming.InvalidContentLength      => (400, "Invalid Content-Length."),
                HttpFraming.DuplicateContentLength    => (400, "Duplicate Content-Length."),
                HttpFraming.UnsupportedTransferEncoding => (501, "Transfer-Encoding (chunked) is not supported."),
                HttpFraming.BodyTooLarge              => (413, "Request body exceeds the connector limit."),
                HttpFraming.IncompleteBody            => (400, "Incomplete request body."),
                _                                      => (400, "Malformed request.")
            };
            await WriteJsonAsync(stream, statusCode,
                "{\"success\":false,\"outcome\":\"Framing\",\"message\":\"" + message + "\"}");
        }

        /// <summary>
        /// Writes a complete HTTP/1.1 response with Connection: close, matching the
        /// one-request-per-connection handling. Codes missing from the table still send their
        /// number, with reason text OK.
        /// </summary>
        private static async Task WriteJsonAsync(NetworkStream stream, int statusCode, string json)
        {
            var statusText = statusCode switch
            {
                200 => "OK",
                202 => "Accepted",
                400 => "Bad Request",
                401 => "Unauthorized",
                403 => "Forbidden",
                404 => "Not Found",
                405 => "Method Not Allowed",
                409 => "Conflict",
                411 => "Length Required",
                413 => "Payload Too Large",
                415 => "Unsupported Media Type",
                422 => "Unprocessable Entity",
                431 => "Request Header Fields Too Large",
                500 => "Internal Server Error",
                501 => "Not Implemented",
                503 => "Service Unavailable",
                _   => "OK"
            };

            // Content-Length counts UTF-8 bytes, not characters: a body of {"a":"é"} is 9
            // characters but 10 bytes.
            var bodyBytes = Encoding.UTF8.GetBytes(json);
            var header =
                new StringBuilder()
                .Append($"HTTP/1.1 {statusCode} {statusText}\r\n")
                .Append("Content-Type: application/json; charset=utf-8\r\n")
                .Append($"Content-Length: {bodyBytes.Length}\r\n")
                .Append("Connection: close\r\n")
                .Append("\r\n")
                .ToString();

            // The header holds only ASCII text, so ASCII encoding is exact.
            var headerBytes = Encoding.ASCII.GetBytes(header);
            await stream.WriteAsync(headerBytes);
            await stream.WriteAsync(bodyBytes);
            await stream.FlushAsync();
        }

        /// <summary>
        /// Finds the local IPv4 address the OS would use for outbound traffic. Connecting a UDP
        /// socket sends no packet; it only makes the OS choose a route and a local endpoint, which
        /// is read back. Any failure, such as having no network, gives 127.0.0.1.
        /// </summary>
        private string GetLocalIPAddress()
        {
            try
            {
                using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP);
                socket.Connect("8.8.8.8", 65530);
                return (socket.LocalEndPoint as IPEndPoint)?.Address.ToString() ?? "127.0.0.1";
            }
            catch
            {
                return "127.0.0.1";
            }
        }

        /// <summary>
        /// Bundles one listener with its shutdown token, client gate and accept-loop task, so a
        /// stop drains and disposes exactly the generation it stopped while a new start gets fresh
        /// state. The flags are ints changed through Interlocked, so the accept loop on another
        /// thread sees changes without locks.
        /// </summary>
        private sealed class ServerGeneration : IDisposable
        {
            private int _disposed;
            private int _accepting = 1;

            internal ServerGeneration(TcpListener listener, int maxConcurrent)
            {
                Listener = listener;
                Shutdown = new CancellationTokenSource();
                ClientGate = new BoundedConcurrencyGate(maxConcurrent);
            }

            internal TcpListener Listener { get; }
            internal CancellationTokenSource Shutdown { get; }
            internal BoundedConcurrencyGate ClientGate { get; }
            internal Task? AcceptLoop { get; set; }
            internal bool IsAccepting => Volatile.Read(ref _accepting) != 0;

            /// <summary>
            /// Flag first, then listener: an accept that fails because of Stop sees IsAccepting
            /// false, and the loop breaks.
            /// </summary>
            internal void StopAccepting()
            {
                Interlocked.Exchange(ref _accepting, 0);
                Listener.Stop();
            }

            /// <summary>
            /// A second call returns at once because of the _disposed exchange. Order matters: the
            /// listener stops and the token is cancelled before the token source and gate are
            /// disposed.
            /// </summary>
            public void Dispose()
            {
                if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
                Interlocked.Exchange(ref _accepting, 0);
                try { Listener.Stop(); } catch { }
                Shutdown.Cancel();
                Shutdown.Dispose();
                ClientGate.Dispose();
            }
        }
    }
}
