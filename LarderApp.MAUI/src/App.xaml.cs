/*
 * Starts the app on a sign-in page and switches to the shell once a stored active user is found.
 * It runs the outbox sync and then the pull, both at cold start and on each window resume. Routing
 * and cold-start sync are not awaited, so the window is returned at once and its page may change
 * after it appears.
 */
using LarderApp.MAUI.Auth;
using LarderApp.MAUI.Services;

namespace LarderApp.MAUI
{
    public partial class App : Application
    {
        private readonly SyncOutboxService _syncOutboxService;
        private readonly SyncPullService _syncPullService;
        private readonly IActiveUserProvider _activeUserProvider;

        public App(
            SyncOutboxService syncOutboxService,
            SyncPullService syncPullService,
            IActiveUserProvider activeUserProvider)
        {
            InitializeComponent();
            _syncOutboxService = syncOutboxService;
            _syncPullService = syncPullService;
            _activeUserProvider = activeUserProvider;
        }

        protected override Window CreateWindow(IActivationState? activationState)
        {
            // The sign-in page is the default and stays unless the active-user check finds a user.
            var startupPage = IPlatformApplication.Current!.Services.GetRequiredService<UI.View.SignInPage>();

            var window = new Window(startupPage);
            // Each resume repeats the cold-start order: the outbox sync finishes before the pull
            // begins.
            window.Resumed += async (_, _) =>
            {
                await _syncOutboxService.RunSyncAsync();
                await _syncPullService.PullAsync();
            };

            // Both tasks are discarded rather than awaited, so CreateWindow returns the window
            // without waiting for them.
            _ = InitializeStartupRouteAsync(window);
            _ = RunColdStartSyncAsync();
            return window;
        }

        private async Task InitializeStartupRouteAsync(Window window)
        {
            var activeUserId = await _activeUserProvider.GetActiveUserIdAsync();
            // With no active user, the window keeps the sign-in page.
            if (activeUserId.HasValue)
            {
                window.Page = new AppShell();
            }
        }

        private async Task RunColdStartSyncAsync()
        {
            await _syncOutboxService.RunSyncAsync();
            await _syncPullService.PullAsync();
        }
    }
}
