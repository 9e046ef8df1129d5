/*
 * Drives the game's top-level flow as a chain of asynchronous states: boot, loading, title before
 * and after login, and gameplay. InitializeAsync stores the bootstrap context and enters the first
 * state. Each boot state's entry hands off to the next through ChangeStateAsync, so that first
 * await lasts until the unauthenticated title state is entered. The Request methods publish scene
 * transition events, and the subscription made in OnInitialize turns each one into a scene load
 * followed by a state change. TryAuthenticateFromTitleAsync reaches the authenticated title state
 * only after login and the leaderboard sync succeed.
 */
#nullable enable
using System;
using Cysharp.Threading.Tasks;
using UnityEngine.SceneManagement;

public sealed class GameFSMManager : GenericSingleton<GameFSMManager>
{
    /// <summary>
    /// Set once by InitializeAsync; the states dereference it with the null-forgiving operator on
    /// the assumption that initialization came first.
    /// </summary>
    private GameBootstrapContext? bootstrapContext;
    private IGameState? currentState;
    private bool isInitialized;
    /// <summary>
    /// Keeps TryAuthenticateFromTitleAsync from overlapping itself, e.g. a second press while the
    /// first login is still awaiting the server; cleared in its finally block.
    /// </summary>
    private bool isAuthenticating;
    private IDisposable? sceneTransitionSubscription;

    /// <summary>
    /// Empty, not null, before the first state is entered.
    /// </summary>
    public string CurrentStateName => this.currentState?.Name ?? string.Empty;

    protected override void OnInitialize()
    {
        // Runs once, on the singleton's first Instance access. The handler cannot await, so each
        // transition is started with Forget and the publisher does not wait for it; the handle is
        // kept in sceneTransitionSubscription.
        this.sceneTransitionSubscription = GameEventBus.Instance.Subscribe<SceneTransitionRequested>(request =>
        {
            this.HandleSceneTransitionAsync(request).Forget();
        });
    }

    public async UniTask InitializeAsync(GameBootstrapContext context)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        // Repeat calls are ignored. The flag is set before the state chain is awaited, so a call
        // made while the boot is still running also returns at once.
        if (this.isInitialized)
        {
            return;
        }

        this.bootstrapContext = context;
        DataManager.Instance.InitializeRuntimeData();
        UIManager.Instance.Initialize(context.PersistentRoot);
        this.isInitialized = true;
        // Completes only after the nested boot chain (blank, loading, unauthenticated title) has
        // finished, because each of those EnterAsync methods awaits the next ChangeStateAsync.
        await this.ChangeStateAsync(new BootBlankState(this));
    }

    public void RequestEnterGameplay()
    {
        GameEventBus.Instance.Publish(new SceneTransitionRequested(SceneTransitionKind.EnterGameplay));
    }

    public void RequestReturnToTitle()
    {
        GameEventBus.Instance.Publish(new SceneTransitionRequested(SceneTransitionKind.ReturnToTitle));
    }

    public void RequestRestartGameplay()
    {
        GameEventBus.Instance.Publish(new SceneTransitionRequested(SceneTransitionKind.ReloadGameplay));
    }

    public async UniTask TryAuthenticateFromTitleAsync()
    {
        // Only the unauthenticated title state accepts a login attempt, and only one attempt runs
        // at a time.
        if (this.isAuthenticating || this.currentState is not TitleUnauthenticatedState)
        {
            return;
        }

        this.isAuthenticating = true;
        try
        {
            var dataManager = DataManager.Instance;

            bool loginSucceeded = false;
            // A stored account is tried silently first; the login prompt appears only when there
            // is no account or that attempt fails.
            if (dataManager.LocalData.HasAccount)
            {
                var (autoLoginSucceeded, _) = await HttpClient.Instance.Login(
                    dataManager.LocalData.MemberId,
                    dataManager.LocalData.TransferCode);
                loginSucceeded = autoLoginSucceeded;
            }

            if (!loginSucceeded)
            {
                var loginRequest = await UIManager.Instance.RequestLoginAsync();
                switch (loginRequest.Mode)
                {
                    case LoginRequestMode.Credential:
                        var credentialLoginResult = await HttpClient.Instance.Login(
                            loginRequest.MemberId!,
                            loginRequest.TransferCode!);
                        if (!credentialLoginResult.success)
                        {
                            await UIManager.Instance.ShowMessageAsync(credentialLoginResult.message, true);
                        }

                        loginSucceeded = credentialLoginResult.success;
                        break;
                    case LoginRequestMode.Guest:
                        var guestLoginResult = await HttpClient.Instance.GuestLogin();
                        if (!guestLoginResult.success)
                        {
                            await UIManager.Instance.ShowMessageAsync(guestLoginResult.message, true);
                        }

                        loginSucceeded = guestLoginResult.success;
                        break;
                    // Any other mode ends the attempt with no message and leaves the state
                    // unchanged; the finally block still clears the flag.
                    default:
                        return;
                }
            }

            if (!loginSucceeded)
            {
                return;
            }

            // A failed leaderboard sync shows its message and aborts the login, whereas a failed
            // gacha pool fetch below is only logged and does not stop entry.
            var syncResult = await this.RefreshLeaderBoardAsync();
            if (!syncResult.success)
            {
                await UIManager.Instance.ShowMessageAsync(syncResult.message, true);
                return;
            }

            var gachaResult = await HttpClient.Instance.GetOpenGachaPools();
            if (!gachaResult.success)
            {
                UnityEngine.Debug.LogError($"取得轉蛋池資料失敗：{gachaResult.message}");
            }

            // A player without a display name is asked again and again until the server accepts
            // one; success is the only way out of the loop. The leaderboard is then synced once
            // more, and a failure there is only logged.
            if (string.IsNullOrEmpty(dataManager.PlayerData.DisplayName))
            {
                while (true)
                {
                    var displayName = await UIManager.Instance.RequestDisplayNameAsync();
                    var changeNameResult = await HttpClient.Instance.ChangeDisplayName(displayName);
                    if (changeNameResult.success)
                    {
                        break;
                    }

                    await UIManager.Instance.ShowMessageAsync($"設定名稱失敗：{changeNameResult.message}", true);
                }

                var refreshLeaderBoardResult = await this.RefreshLeaderBoardAsync();
                if (!refreshLeaderBoardResult.success)
                {
                    UnityEngine.Debug.LogError($"重新同步排行榜失敗：{refreshLeaderBoardResult.message}");
                }
            }

            // With a title manager in the scene, its authenticated entry is awaited; without one,
            // the local launch flag is cleared here instead.
            var titleManager = this.FindTitleManager();
            if (titleManager != null)
            {
                await titleManager.PlayAuthenticatedEntryAsync();
            }
            else
            {
                dataManager.LocalData.IsLaunch = false;
            }

            SoundManager.Instance.PlayMusic("主畫面(通用)", true);
            GameEventBus.Instance.Publish(new AuthenticationSucceededEvent(dataManager.PlayerData.MemberId));
            await this.ChangeStateAsync(new TitleAuthenticatedState(this));
        }
        finally
        {
            this.isAuthenticating = false;
        }
    }

    /// <summary>
    /// Two requests in order: sync, then fetch this player's score and rank by member id. The first
    /// failure is returned at once (the sync's own tuple, or false with the score call's message);
    /// only when both succeed is the best score stored in DataManager and (true, empty) returned.
    /// </summary>
    public async UniTask<(bool success, string message)> RefreshLeaderBoardAsync()
    {
        var syncResult = await HttpClient.Instance.SyncLeaderBoard();
        if (!syncResult.success)
        {
            return syncResult;
        }

        var playerScoreResult = await HttpClient.Instance.GetPlayerScore(DataManager.Instance.PlayerData.MemberId);
        if (!playerScoreResult.success)
        {
            return (false, playerScoreResult.message);
        }

        DataManager.Instance.ApplyMyBestScore(playerScoreResult.score, playerScoreResult.rank);
        return (true, string.Empty);
    }

    private async UniTask HandleSceneTransitionAsync(SceneTransitionRequested request)
    {
        switch (request.Kind)
        {
            case SceneTransitionKind.EnterGameplay:
            case SceneTransitionKind.ReloadGameplay:
                // Entering and reloading share one path; only ReloadGameplay forces the scene to
                // load again.
                await this.LoadGameplayAsync(request.Kind == SceneTransitionKind.ReloadGameplay);
                break;
            case SceneTransitionKind.ReturnToTitle:
                // Passes true, so the title is entered as authenticated and no new login is asked
                // for.
                await this.LoadTitleAsync(true);
                break;
        }
    }

    /// <summary>
    /// Exits the old state, swaps in the new one, announces the change, then enters. currentState
    /// is updated before EnterAsync, so a state whose entry calls ChangeStateAsync again, as the
    /// boot states do, is itself the one exited next. On the first transition the event carries
    /// null as the previous name.
    /// </summary>
    private async UniTask ChangeStateAsync(IGameState nextState)
    {
        var previousState = this.currentState;
        if (previousState != null)
        {
            await previousState.ExitAsync();
        }

        this.currentState = nextState;
        GameEventBus.Instance.Publish(new GameStateChangedEvent(previousState?.Name, nextState.Name));
        await nextState.EnterAsync();
    }

    private async UniTask LoadGameplayAsync(bool reload = false)
    {
        var activeScene = SceneManager.GetActiveScene();
        // A reload loads the scene afresh even when it is already active.
        if (reload || activeScene.name != "lvlGame")
        {
            // The extra frame gives the newly loaded scene a frame before GameplayState enters;
            // that state's own check then finds lvlGame active and loads nothing more.
            await AssetLoader.Instance.LoadSceneAsync("lvlGame");
            await UniTask.NextFrame();
        }

        await this.ChangeStateAsync(new GameplayState(this));
    }

    private async UniTask LoadTitleAsync(bool authenticated)
    {
        var activeScene = SceneManager.GetActiveScene();
        // Loads the title scene only when another scene is active, then shows the title manager if
        // one exists before the state changes.
        if (activeScene.name != this.bootstrapContext!.NextScene)
        {
            await AssetLoader.Instance.LoadSceneAsync(this.bootstrapContext.NextScene);
            await UniTask.NextFrame();
        }

        var titleManager = this.FindTitleManager();
        if (titleManager != null)
        {
            await UIManager.Instance.ShowAsync(titleManager);
        }

        if (authenticated)
        {
            await this.ChangeStateAsync(new TitleAuthenticatedState(this));
        }
        else
        {
            await this.ChangeStateAsync(new TitleUnauthenticatedState(this));
        }
    }

    /// <summary>
    /// Passing true includes inactive objects, so a disabled title manager is still found; the
    /// result is null when there is none.
    /// </summary>
    private TitleManager? FindTitleManager()
    {
        return UnityEngine.Object.FindObjectOfType<TitleManager>(true);
    }

    /// <summary>
    /// First state, with no work of its own: entering it moves straight on to loading.
    /// </summary>
    private sealed class BootBlankState : IGameState
    {
        private readonly GameFSMManager manager;

        public BootBlankState(GameFSMManager manager)
        {
            this.manager = manager;
        }

        public string Name => nameof(BootBlankState);

        public async UniTask EnterAsync()
        {
            await this.manager.ChangeStateAsync(new BootstrapLoadingState(this.manager));
        }

        public UniTask ExitAsync()
        {
            return UniTask.CompletedTask;
        }
    }

    private sealed class BootstrapLoadingState : IGameState
    {
        private readonly GameFSMManager manager;

        public BootstrapLoadingState(GameFSMManager manager)
        {
            this.manager = manager;
        }

        public string Name => nameof(BootstrapLoadingState);

        /// <summary>
        /// Shows the loading UI and raises its progress by 0.2 as each stage finishes: asset
        /// loader, global UI panels, sound manager, start of the scene load, local data.
        /// </summary>
        public async UniTask EnterAsync()
        {
            var loadingUI = this.manager.bootstrapContext!.LoadingUI;
            loadingUI.SetProgress(0f);
            await UIManager.Instance.ShowAsync(loadingUI);

            await AssetLoader.Instance.Initialize();
            loadingUI.SetProgress(0.2f);

            await UIManager.Instance.LoadGlobalUIAsync<InputNameUI>("InputName");
            await UIManager.Instance.LoadGlobalUIAsync<MessageUI>("Message");
            await UIManager.Instance.LoadGlobalUIAsync<LoginUI>("Login");
            await UIManager.Instance.LoadGlobalUIAsync<GachaUI>("Gacha");
            await UIManager.Instance.LoadGlobalUIAsync<TordemexTestUI>("TordemexTest");
            loadingUI.SetProgress(0.4f);

            await AssetLoader.Instance.InstantiateAsync<SoundManager>("SoundManager");
            loadingUI.SetProgress(0.6f);

            // The next scene starts loading without activation while local data is initialized.
            // With no scene configured, an already completed default SceneInstance is used and
            // activation is skipped below.
            var loadSceneTask = string.IsNullOrEmpty(this.manager.bootstrapContext.NextScene)
                ? UniTask.FromResult(default(UnityEngine.ResourceManagement.ResourceProviders.SceneInstance))
                : AssetLoader.Instance.LoadSceneAsync(this.manager.bootstrapContext.NextScene, activateOnLoad: false);

            loadingUI.SetProgress(0.8f);
            DataManager.Instance.InitializeLocalData();
            var sceneInstance = await loadSceneTask;

            loadingUI.SetProgress(1f);
            // Activation waits until the loading UI's own completion wait returns, so the scene is
            // not activated while that UI is still finishing.
            await loadingUI.WaitUntilCompletedAsync();

            if (!string.IsNullOrEmpty(this.manager.bootstrapContext.NextScene))
            {
                await sceneInstance.ActivateAsync();
            }

            await UIManager.Instance.HideAsync(loadingUI);
            await UniTask.NextFrame();
            // The loading UI is hidden and one frame passes before the title state checks the
            // active scene and looks for the title manager.
            await this.manager.ChangeStateAsync(new TitleUnauthenticatedState(this.manager));
        }

        public UniTask ExitAsync()
        {
            return UniTask.CompletedTask;
        }
    }

    private sealed class TitleUnauthenticatedState : IGameState
    {
        private readonly GameFSMManager manager;

        public TitleUnauthenticatedState(GameFSMManager manager)
        {
            this.manager = manager;
        }

        public string Name => nameof(TitleUnauthenticatedState);

        /// <summary>
        /// Loads the title scene if another scene is active, then shows the title manager when one
        /// is found.
        /// </summary>
        public async UniTask EnterAsync()
        {
            var activeScene = SceneManager.GetActiveScene();
            if (activeScene.name != this.manager.bootstrapContext!.NextScene)
            {
                await AssetLoader.Instance.LoadSceneAsync(this.manager.bootstrapContext.NextScene);
                await UniTask.NextFrame();
            }

            var titleManager = this.manager.FindTitleManager();
            if (titleManager != null)
            {
                await UIManager.Instance.ShowAsync(titleManager);
            }
        }

        public UniTask ExitAsync()
        {
            return UniTask.CompletedTask;
        }
    }

    /// <summary>
    /// Entered the same way as TitleUnauthenticatedState; the only difference is which state is
    /// current, which TryAuthenticateFromTitleAsync checks before a login.
    /// </summary>
    private sealed class TitleAuthenticatedState : IGameState
    {
        private readonly GameFSMManager manager;

        public TitleAuthenticatedState(GameFSMManager manager)
        {
            this.manager = manager;
        }

        public string Name => nameof(TitleAuthenticatedState);

        public async UniTask EnterAsync()
        {
            var activeScene = SceneManager.GetActiveScene();
            if (activeScene.name != this.manager.bootstrapContext!.NextScene)
            {
                await AssetLoader.Instance.LoadSceneAsync(this.manager.bootstrapContext.NextScene);
                await UniTask.NextFrame();
            }

            var titleManager = this.manager.FindTitleManager();
            if (titleManager != null)
            {
                await UIManager.Instance.ShowAsync(titleManager);
            }
        }

        public UniTask ExitAsync()
        {
            return UniTask.CompletedTask;
        }
    }

    private sealed class GameplayState : IGameState
    {
        private readonly GameFSMManager manager;

        public GameplayState(GameFSMManager manager)
        {
            this.manager = manager;
        }

        public string Name => nameof(GameplayState);

        /// <summary>
        /// Loads lvlGame only when it is not already active; after LoadGameplayAsync it normally
        /// is, so entry does nothing further.
        /// </summary>
        public async UniTask EnterAsync()
        {
            var activeScene = SceneManager.GetActiveScene();
            if (activeScene.name != "lvlGame")
            {
                await AssetLoader.Instance.LoadSceneAsync("lvlGame");
                await UniTask.NextFrame();
            }
        }

        public UniTask ExitAsync()
        {
            return UniTask.CompletedTask;
        }
    }
}
