// Stand-in for the phone: the platform's part of hosting the MAUI app (its main thread and dispatcher,
// storage, browser sign-in, handlers carrying a MauiContext, the window's lifecycle), its screen and its touch.
using System.Collections.Concurrent;
using CommunityToolkit.Mvvm.Messaging;
using LarderApp.MAUI;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;

namespace LarderApp.Host;

public sealed class Phone : IDisposable
{
    readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> _queue = new();
    readonly Thread _thread;
    readonly List<Dialog> _dialogs = [];
    long _posted, _executed, _delayed;
    MauiApp? _app;
    Window? _window;
    MauiContext _context = null!;
    List<Target> _targets = [];

    Phone() => _thread = new Thread(Loop) { IsBackground = true, Name = "Phone main thread" };

    /// <summary>The app's services (through the phone's own provider).</summary>
    public IServiceProvider Services { get; private set; } = null!;

    /// <summary>The screen as text, as the last input left it (format: see Screen.cs).</summary>
    public string Screen { get; private set; } = "";

    /// <summary>Starts the app (settings LARDER_HOME, LARDER_API_URL, LARDER_GOOGLE_ACCOUNT) and waits until it settles.</summary>
    public static Phone Start()
    {
        HttpWatch.Start();
        var phone = new Phone();
        phone._thread.Start();
        try
        {
            phone.Invoke(phone.Boot);
            phone.Settle();
        }
        catch
        {
            phone.Dispose();
            throw;
        }
        return phone;
    }

    /// <summary>Runs one input line on the main thread, waits until the app settles and returns the screen.</summary>
    public string Send(string input)
    {
        var task = Invoke(() => Apply(input.Trim()));
        Settle();
        task.GetAwaiter().GetResult();
        return Screen;
    }

    public void Dispose()
    {
        if (_queue.IsAddingCompleted) return;
        try
        {
            Invoke(() =>
            {
                if (_window is IWindow window) window.Destroying();
                _app?.Dispose();
                // The phone's process ends here: nothing of this app outlives it.
                WeakReferenceMessenger.Default.Reset();
            });
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"phone: stopping: {e.Message}");
        }
        _queue.CompleteAdding();
        _thread.Join(TimeSpan.FromSeconds(10));
    }

    void Boot()
    {
        var home = Environment.GetEnvironmentVariable("LARDER_HOME") is { Length: > 0 } h
            ? h
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LarderApp");
        var dispatcher = new HostDispatcher(this);
        DispatcherProvider.SetCurrent(dispatcher);
        Platform.SetEssentials(home);

        _app = MauiProgram.CreateMauiApp();
        var services = new HostServices(_app.Services, this);
        Services = services;
        _context = new MauiContext(services);
        var platform = new Platform.PlatformApplication(services);
        IPlatformApplication.Current = platform;
        services.GetService<IDispatcher>(); // the app's dispatcher is made here, on the main thread
        var app = services.GetRequiredService<IApplication>();
        platform.Application = app;
        app.Handler = new Platform.HostHandler(_context);

        var window = (Window)app.CreateWindow(new ActivationState(_context));
        _window = window;
        window.Handler = new Platform.HostHandler(_context, new PropertyMapper<IElement, Platform.HostHandler>
        {
            [nameof(IWindow.Content)] = (_, _) => Attach(window.Page),
        });
        Attach(window.Page);
        ((IWindow)window).Created();
        ((IWindow)window).Activated();
    }

    /// <summary>Gives a shown page a handler with the MauiContext (so its alerts go out and Shell builds pages from DI).</summary>
    internal void Attach(Page? page)
    {
        if (page is null) return;
        if (page.Handler is null) page.Handler = new Platform.HostViewHandler(_context);
        if (page is Shell { CurrentItem.CurrentItem.CurrentItem: IShellContentController content })
        {
            content.GetOrCreateContent();
            Attach(((Shell)page).CurrentPage);
        }
    }

    async Task Apply(string input)
    {
        var (verb, rest) = input.IndexOf(' ') is var space and > 0 ? (input[..space], input[(space + 1)..]) : (input, "");
        Screen = Render();
        switch (verb)
        {
            case "tap":
                // "tap TEXT" taps the first element showing TEXT; "tap N TEXT" the Nth of them (say, a list's second "+").
                var (nth, text) = (1, rest.Trim());
                if (!_targets.Any(t => t.Kind == "tap" && t.Text == text) && text.IndexOf(' ') is var gap and > 0
                    && int.TryParse(text[..gap], out var n) && n > 0)
                    (nth, text) = (n, text[(gap + 1)..]);
                Find(t => t.Kind == "tap" && t.Text == text, input, nth)("");
                break;
            case "type" or "pick":
                var (number, value) = rest.IndexOf(' ') is var s and > 0 ? (rest[..s], rest[(s + 1)..]) : (rest, "");
                Find(t => t.Kind == verb && t.Text == number, input)(value);
                break;
            case "check" or "swipe":
                Find(t => t.Kind == verb && t.Text == rest.Trim(), input)("");
                break;
            case "back":
                await BackAsync();
                break;
            case "resume":
                var window = (IWindow)_window!;
                window.Deactivated();
                window.Stopped();
                window.Resumed();
                window.Activated();
                break;
            case "quit":
                break;
            default:
                throw new ArgumentException(
                    $"unknown input '{input}': tap [N] TEXT | type N TEXT | pick N CHOICE | check N | swipe left|right|down | back | resume | quit");
        }
    }

    Action<string> Find(Func<Target, bool> match, string input, int nth = 1)
        => _targets.Where(match).ElementAtOrDefault(nth - 1)?.Act
           ?? throw new ArgumentException($"nothing on the screen for '{input}':\n{Screen}");

    async Task BackAsync()
    {
        if (_dialogs.Count > 0)
        {
            _dialogs[^1].Close(null);
            return;
        }
        var page = _window!.Page!;
        if (page.Navigation.ModalStack.LastOrDefault() is { } modal)
        {
            if (!modal.SendBackButtonPressed()) await page.Navigation.PopModalAsync();
            return;
        }
        page.SendBackButtonPressed();
    }

    /// <summary>A pending alert, action sheet or prompt (asked through the keyed delegates the window's alert manager uses).</summary>
    internal sealed record Dialog(string Kind, string? Title, string? Message, string?[] Buttons, Action<string?> Close)
    {
        public string? Text { get; set; }
    }

    internal Task<T> Show<T>(string kind, string? title, string? message, string?[] buttons, Func<string?, string?, T> result, string? text = null)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dialog? dialog = null;
        dialog = new Dialog(kind, title, message, buttons, button =>
        {
            _dialogs.Remove(dialog!);
            done.TrySetResult(result(button, dialog!.Text));
        }) { Text = text };
        _dialogs.Add(dialog);
        return done.Task;
    }

    string Render()
    {
        var writer = new ScreenWriter(this);
        var text = _dialogs.Count > 0 ? writer.Dialog(_dialogs[^1]) : writer.Window(_window!);
        _targets = writer.Targets;
        return text;
    }

    /// <summary>An input the screen offers: Kind tap (Text = what is shown) or type/pick/check (Text = the number).</summary>
    internal sealed record Target(string Kind, string Text, Action<string> Act);

    // ---- the main thread ----

    void Loop()
    {
        SynchronizationContext.SetSynchronizationContext(new MainContext(this));
        foreach (var (callback, state) in _queue.GetConsumingEnumerable())
        {
            try
            {
                // An exception escaping main-thread work is only written to the error stream, and
                // the loop goes on to the next item, whereas on an Android phone an unhandled
                // exception on the UI thread ends the app.
                callback(state);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"phone: unhandled on the main thread: {e}");
            }
            Interlocked.Increment(ref _executed);
        }
    }

    internal bool IsMainThread => Thread.CurrentThread == _thread;

    internal void Post(SendOrPostCallback callback, object? state)
    {
        Interlocked.Increment(ref _posted);
        try
        {
            _queue.Add((callback, state));
        }
        catch (InvalidOperationException)
        {
            // The phone is off: late work of the app goes nowhere.
        }
    }

    internal void PostDelayed(TimeSpan delay, Action action)
    {
        Interlocked.Increment(ref _delayed);
        _ = Task.Delay(delay).ContinueWith(_ =>
        {
            Post(_ => action(), null);
            Interlocked.Decrement(ref _delayed);
        }, TaskScheduler.Default);
    }

    T Invoke<T>(Func<T> func)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(_ =>
        {
            try { done.SetResult(func()); }
            catch (Exception e) { done.SetException(e); }
        }, null);
        return done.Task.GetAwaiter().GetResult();
    }

    void Invoke(Action action) => Invoke(() => { action(); return 0; });

    /// <summary>
    /// Waits until no main-thread work is queued or delayed, no HTTP request is in flight, and the screen has stayed the
    /// same for five renders in a row (about 100 ms), or 30 s have passed.
    /// </summary>
    void Settle()
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        string? last = null;
        var same = 0;
        while (same < 4 && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(20);
            if (Interlocked.Read(ref _posted) != Interlocked.Read(ref _executed) || Interlocked.Read(ref _delayed) > 0
                || HttpWatch.InFlight > 0 || ThreadPool.PendingWorkItemCount > 0)
            {
                same = 0;
                continue;
            }
            var screen = Invoke(Render);
            same = screen == last ? same + 1 : 0;
            last = screen;
        }
        Screen = last ?? Invoke(Render);
    }

    sealed class MainContext(Phone phone) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => phone.Post(d, state);

        public override void Send(SendOrPostCallback d, object? state)
        {
            if (phone.IsMainThread) d(state);
            else phone.Invoke(() => d(state));
        }

        public override SynchronizationContext CreateCopy() => this;
    }

    sealed class HostDispatcher(Phone phone) : IDispatcher, IDispatcherProvider
    {
        public bool IsDispatchRequired => !phone.IsMainThread;

        public bool Dispatch(Action action)
        {
            // This always returns true, even when Post has dropped the action because the phone is
            // off, unlike MAUI's Android dispatcher, which returns what Handler.Post reports.
            phone.Post(_ => action(), null);
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            phone.PostDelayed(delay, action);
            return true;
        }

        public IDispatcherTimer CreateTimer() => new Timer(this);

        public IDispatcher? GetForCurrentThread() => phone.IsMainThread ? this : null;
    }

    sealed class Timer(HostDispatcher dispatcher) : IDispatcherTimer
    {
        System.Threading.Timer? _timer;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer is not null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            _timer = new System.Threading.Timer(_ => dispatcher.Dispatch(() =>
            {
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    /// <summary>The phone's services: the alert manager's keyed delegates, everything else from the app's services.</summary>
    sealed class HostServices(IServiceProvider app, Phone phone) : IServiceProvider, IKeyedServiceProvider
    {
        public object? GetService(Type serviceType) => app.GetService(serviceType);

        public object? GetKeyedService(Type serviceType, object? serviceKey) => serviceKey switch
        {
            "Microsoft.Maui.Controls.DisplayAlert" => (object)new Func<Page, AlertArguments, Task<bool>>((_, a) =>
                phone.Show("alert", a.Title, a.Message, [a.Accept, a.Cancel], (b, _) => b is not null && b == a.Accept)),
            "Microsoft.Maui.Controls.DisplayActionSheet" => new Func<Page, ActionSheetArguments, Task<string>>((_, a) =>
                phone.Show("sheet", a.Title, null, [a.Destruction, .. a.Buttons, a.Cancel], (b, _) => b!)),
            "Microsoft.Maui.Controls.DisplayPrompt" => new Func<Page, PromptArguments, Task<string>>((_, a) =>
                phone.Show("prompt", a.Title, a.Message, [a.Accept, a.Cancel], (b, text) => b is not null && b == a.Accept ? text! : null!, a.InitialValue)),
            _ => ((IKeyedServiceProvider)app).GetKeyedService(serviceType, serviceKey),
        };

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey)
            => GetKeyedService(serviceType, serviceKey)
               ?? throw new InvalidOperationException($"No service for type '{serviceType}' and key '{serviceKey}'.");
    }
}
