/*
 * Drives two independent sign-ins from one tab: a Connect login by user name and password or by a
 * saved token, and a Warehouse sign-in that opens a browser page and completes when a launch URL
 * comes back. A password login first fetches a token, then hands it to the token login, whose
 * result is saved to RoomSettings and passed to HandleLoginResult for the UI. Network work is
 * queued on TaskPool, and UI changes go through UiDispatcher. Each button's current label decides
 * whether a press logs in or out.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json.Linq;
using Brimeto.Core;

public partial class AccountTabItem : ToolBase
{
    public PRIROVEXInputField UserNameInput;
    public PRIROVEXInputField PasswordInput;

    public Text InstructionsText;
    public Text SignInButtonText;
    public Text LoginButtonText;

    /// <summary>
    /// The Connect login block and the Warehouse sign-in block.
    /// </summary>
    public GameObject TCControls;
    public GameObject WarehouseControls;

    private WarehouseModelSource _warehouse = new WarehouseModelSource();

    private static string LOG_OUT = SM.T("Logout", "Action button to log the user out");
    private static string LOG_IN = SM.T("Login", "Action button to log the user in");
    private static string SIGN_OUT = SM.T("Sign Out", "Action button for the user to sign out");
    private static string SIGN_IN = SM.T("Sign In", "Action button for the user to sign in");

    public bool ShowConnectLogin = true;
    public bool ShowWarehouseLogin = true;

    public event Action LoginSuccessConnect;
    public event Action LoginSuccessWarehouse;

    void Start()
    {
        // When only one block is shown, it is moved to its anchored origin so no empty gap remains
        // where the hidden block sat.
        TCControls.SetActive(ShowConnectLogin);
        WarehouseControls.SetActive(ShowWarehouseLogin);
        if(!ShowWarehouseLogin)
        {
            RectTransform tcTransform = TCControls.transform as RectTransform;
            tcTransform.anchoredPosition3D = Vector3.zero;
        }
        if(!ShowConnectLogin)
        {
            RectTransform warehouseTransform = WarehouseControls.transform as RectTransform;
            warehouseTransform.anchoredPosition3D = Vector3.zero;
        }

        SignInButtonText.text = IsSignedIn() ? SIGN_OUT : SIGN_IN;

        LoginButtonText.text = IsLoggedIn() ? LOG_OUT : LOG_IN;

        UserNameInput.text = BrimetoConnectController.Instance().GetCurrentUserEmail() ?? string.Empty;

        // An existing session only refreshes the UI and raises LoginSuccessConnect; otherwise a
        // saved user and token are tried without input, with the user name prefilled.
        if (IsLoggedIn())
        {
            HandleLoginResult(Result.Success);
        }
        else if (!string.IsNullOrEmpty(RoomSettings.Instance().TIDUser) &&
                    !string.IsNullOrEmpty(RoomSettings.Instance().TIDPass))
        {
            UserNameInput.text = RoomSettings.Instance().TIDUser;
            _PerformLoginToken(RoomSettings.Instance().TIDUser, RoomSettings.Instance().TIDPass);
        }
    }

    public void OnLogin()
    {
        // Login state is read back from the button label, so LOG_IN and LOG_OUT must stay distinct
        // strings.
        if(LoginButtonText.text == LOG_OUT)
        {
            BrimetoConnectController.Instance().Logout();
            LoginButtonText.text = LOG_IN;
            InstructionsText.text = string.Empty;
            UserNameInput.text = string.Empty;
        }
        else
        {
            _PerformLoginUserPass(UserNameInput.text, PasswordInput.text);
        }
    }

    /// <summary>
    /// Login state comes only from whether the controller reports a non-empty current user email.
    /// </summary>
    public static bool IsLoggedIn()
    {
        return !string.IsNullOrEmpty(BrimetoConnectController.Instance().GetCurrentUserEmail());
    }

    private void _PerformLoginUserPass(string userName, string password)
    {
        // An empty password for the saved user reuses the stored token instead of requesting a new
        // one, for example when the remembered name is still in the field and Login is pressed.
        if (string.IsNullOrEmpty(password) &&
            !string.IsNullOrEmpty(RoomSettings.Instance().TIDUser) &&
            !string.IsNullOrEmpty(RoomSettings.Instance().TIDPass) &&
            userName == RoomSettings.Instance().TIDUser)
        {
            _PerformLoginToken(RoomSettings.Instance().TIDUser, RoomSettings.Instance().TIDPass);
            return;
        }

        InstructionsText.text = SM.T("Authenticating...", "We are verifying the users credentials");
        TaskPool.AddTask(() =>
        {
            try
            {
                string jwtToken = Assets.PRIROVEX.Scripts.BrimetoConnect.BrimetoIdentityHelper.GetTIDToken(userName, password);
                // A null token is reported as a generic failure; only a token goes on, back
                // through UiDispatcher, to the token login.
                if (jwtToken != null)
                {
                    UiDispatcher.Instance().Dispatch(() =>
                    {
                        _PerformLoginToken(userName, jwtToken);
                    });
                }
                else
                {
                    HandleLoginResult(Result.LogError("Authentication error"));
                }

            }
            catch (Exception e)
            {
                HandleLoginResult(Result.FromException(e));
            }
        });
    }

    private void _PerformLoginToken(string userName, string jwtToken)
    {
        InstructionsText.text = SM.T("Verifying account...", "We are validating the user account");
        TaskPool.AddTask( () =>
        {
            Result loginResult = BrimetoConnectController.Instance().SessionLogin(jwtToken, userName);
            // Credentials persist on success, survive a timeout so a later attempt can reuse them,
            // and are cleared on any other WebException; other failures leave them as they were,
            // and Save runs in every case.
            if(!loginResult.Failed())
            {
                RoomSettings.Instance().TIDUser = userName;
                RoomSettings.Instance().TIDPass = jwtToken;
            }
            else if (loginResult.m_oException != null && loginResult.m_oException is System.Net.WebException)
            {
                System.Net.WebException exception = loginResult.m_oException as System.Net.WebException;
                if (exception.Status != System.Net.WebExceptionStatus.Timeout)
                {
                    RoomSettings.Instance().TIDUser = null;
                    RoomSettings.Instance().TIDPass = null;
                }
            }
            RoomSettings.Instance().Save();
            HandleLoginResult(loginResult);
        });
    }

    private void HandleLoginResult(Result status)
    {
        UiDispatcher.Instance().Dispatch(() =>
        {
            // Only WebException failures are split by status: ProtocolError is shown as access
            // denied, Timeout as a retry message, and everything else, web or not, as a failure
            // with the result text.
            if (status == Result.Success)
            {
                UserNameInput.text = BrimetoConnectController.Instance().GetCurrentUserEmail() ?? string.Empty;
                LoginButtonText.text = LOG_OUT;
                InstructionsText.text = string.Format(SM.T("Logged in as {0}", "Show the username for the logged in user"), UserNameInput.text);
                AnalyticsManager.RecordEvent("TCLogin", "Success");
                if (LoginSuccessConnect != null)
                {
                    LoginSuccessConnect();
                }
            }
            else if (status.m_oException != null && status.m_oException is System.Net.WebException)
            {
                System.Net.WebException exception = status.m_oException as System.Net.WebException;
                if (exception.Status == System.Net.WebExceptionStatus.ProtocolError)
                {
                    AnalyticsManager.RecordEvent("TCLogin", "Denied");
                    InstructionsText.text = SM.T("Access denied", "The login failed");
                }
                else if (exception.Status == System.Net.WebExceptionStatus.Timeout)
                {
                    AnalyticsManager.RecordEvent("TCLogin", "TimedOut");
                    InstructionsText.text = SM.T("Brimeto Connect timed out. Please try again.");
                }
                else
                {
                    AnalyticsManager.RecordEvent("TCLogin", "Failure");
                    InstructionsText.text = string.Format(SM.T("Login failure: {0}", "The login failed for the given reason"), status.ToString());
                }
            }
            else
            {
                AnalyticsManager.RecordEvent("TCLogin", "Failure");
                InstructionsText.text = string.Format(SM.T("Login failure: {0}"), status.ToString());
            }
        });
    }

    /// <summary>
    /// The launch URL handler is subscribed only while the tab is enabled, so a callback arriving
    /// while it is inactive is not handled by this tab.
    /// </summary>
    void OnEnable()
    {
        LaunchURLManager.ReceivedURL += ProcessSkpUri;
    }

    void OnDisable()
    {
        LaunchURLManager.ReceivedURL -= ProcessSkpUri;
    }

    public void OnSignIn()
    {
        // Signing out clears the Warehouse IDs and sets the expiry to now, which IsSignedIn then
        // treats as expired.
        if (SignInButtonText.text == SIGN_OUT)
        {
            RoomSettings.Instance().WarehouseSID = null;
            RoomSettings.Instance().WarehouseUID = null;
            RoomSettings.Instance().WarehouseSIDExp = DateTime.Now;
            RoomSettings.Instance().Save();
            SignInButtonText.text = SIGN_IN;
        }
        else
        {
            AnalyticsManager.RecordEvent("WarehouseLogin", "Started");
            // The sign-in finishes outside this method: the browser flow comes back through
            // LaunchURLManager.ReceivedURL to ProcessSkpUri.
            Application.OpenURL(AppSettings.Instance().WarehouseLoginUrl + "login/brimetoid/skpaction");
        }
    }

    private void ProcessSkpUri(string uri)
    {
        // The token JSON follows the first '@'; with no '@' the index is -1 plus one, so the whole
        // URI is unescaped and parsed.
        int tokenStartIndex = uri.IndexOf('@') + 1;
        string deEscaped = WWW.UnEscapeURL(uri.Substring(tokenStartIndex));
        JObject tokenObject = JObject.Parse(deEscaped);
        RoomSettings.Instance().WarehouseSID = tokenObject["token"].Value<string>();
        // The session is set to expire in 21 days less one hour: (21 * 24 - 1) = 503 hours =
        // 1,810,800 seconds.
        RoomSettings.Instance().WarehouseSIDExp = DateTime.Now.AddSeconds((21 * 24 - 1) * 60 * 60);
        RoomSettings.Instance().Save();

        // The saved session ID alone does not mark the user signed in; IsSignedIn also needs
        // WarehouseUID, which is stored only when GetUserInfo succeeds.
        _warehouse.GetUserInfo((Result res, JObject resp) =>
        {
            UiDispatcher.Instance().Dispatch(() =>
            {
                if (res.Failed())
                {
                    AnalyticsManager.RecordEvent("WarehouseLogin", "Failure");
                    ToastPanel.Toast(SM.T("Unable to load user info"), Color.red, 3);
                }
                else
                {
                    RoomSettings.Instance().WarehouseUID = resp["3dw_id"].Value<string>();
                    RoomSettings.Instance().Save();
                    SignInButtonText.text = SIGN_OUT;
                    AnalyticsManager.RecordEvent("WarehouseLogin", "Success");
                    if (LoginSuccessWarehouse != null)
                    {
                        LoginSuccessWarehouse();
                    }
                }
            });
        });
    }

    /// <summary>
    /// Signed in requires both a stored Warehouse user ID and an expiry still in the future.
    /// </summary>
    private bool IsSignedIn()
    {
        return !string.IsNullOrEmpty(RoomSettings.Instance().WarehouseUID) &&
            RoomSettings.Instance().WarehouseSIDExp > DateTime.Now;
    }
}
