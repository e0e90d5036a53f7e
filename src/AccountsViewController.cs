using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using PygmyMonkey.FileBrowser;

// The controller for the accounts views.

public class AccountsViewController : ViewController
{
    /// <summary>
    /// Indexed by the State value cast to int, so entry 0 is the log-in root, entry 2 the profile
    /// root, and so on; the order must match the enum.
    /// </summary>
    public GameObject[] stateContainerRootObjects;                  // The lists of container roots for each state (e.g. login view and profile view).
    public InputField logInUsernameInputField;                      // The input field that contains the user name, UI element of log in view.
    public InputField logInPasswordInputField;                      // The input field that contains the password, UI element of log in view.
    public InputField signUpEmailInputField;                        // The input field that contains the email address, UI element of sign up view.
    public InputField signUpUsernameInputField;                     // The input field that contains the user name, UI element of sign up view.
    public InputField signUpPasswordInputField;                     // The input field that contains the password, UI element of sign up view.
    public InputField signUpDisplayNameInputField;                  // The input field that contains the display name, UI element of sign up view.
    public Text profileUsernameText;                                // The text component that displays the user name, UI element of profile view.
    public Text profileDisplayNameText;                             // The text component that displays the display name, UI element of profile view.
    public Text profileEmailText;                                   // The text component that displays the email address, UI element of profile view.
    public RawImage profilePicImage;                                // The raw image component that displays the profile picture, UI element of profile view.
    public Text profileBioText;                                     // The text component that displays the bio, UI element of profile view.
    public Text editProfileUsernameText;                            // The text component that displays the user name, UI element of edit profile view.
    public InputField editProfileDisplayNameInputField;             // The input field that contains the display name, UI element of edit profile view.
    public InputField editProfileEmailInputField;                   // The input field that contains the email address, UI element of edit profile view.
    public RawImage editProfilePicImage;                            // The raw image component that displays the profile picture, UI element of edit profile view.
    private string editProfilePicPath;                              // The file path of the profile image.
    public InputField editProfileBioInputField;                     // The input field that contains the bio, UI element of edit profile view.
    public InputField editProfileOldPasswordInputField;             // The input field that contains the old password, UI element of edit profile view.
    public InputField editProfileNewPasswordInputField;             // The input field that contains the new password, UI element of edit profile view.
    public InputField resetPasswordEmailInputField;                 // The input field that contains the email address, UI element of reset password view.

    // The state of accounts views.
    public enum State
    {
        /// <summary>
        /// Starting value of currentState, so the first SetState call is never skipped by the
        /// same-state check, whatever state is requested.
        /// </summary>
        Invalid = -1,
        LogIn,
        SignUp,
        Profile,
        EditProfile,
        ResetPassword,
        DeleteAccount
    };
    
    /// <summary>
    /// The state of this views controller.
    /// </summary>
    private State currentState = State.Invalid;
    
    /// <summary>
    /// The profile UI is filled from cached account data before the state is chosen, so the views
    /// show something while the profile request is pending.
    /// </summary>
    private void Awake()
    {
        UpdateProfileUI();

        if (AccountsManager.IsLoggedIn())
        {
            SetState((int)State.Profile);
        }
        else
        {
            SetState((int)State.LogIn);
        }
    }

    /// <summary>
    /// Set the current state.
    /// </summary>
    /// <param name="stateIndex">The state.</param>
    public void SetState(int stateIndex)
    {
        // The int comes from UI events and is cast without a range check; a value outside the enum
        // still hides every root.
        State newState = (State)stateIndex;

        // Do nothing if the new state is the same as the current one.
        if (currentState == newState)
        {
            // Returning early also avoids subscribing the profile callback a second time and
            // sending a duplicate profile request.
            return;
        }

        // Switch the visibility of container roots to align with the new state's container root.
        for (int index = 0; index < stateContainerRootObjects.Length; index++)
        {
            if (stateContainerRootObjects[index] != null)
            {
                // Exactly one root stays active, the one whose array index equals stateIndex; null
                // entries are skipped, not treated as errors.
                stateContainerRootObjects[index].SetActive(index == stateIndex);
            }
        }

        // Record the new state.
        currentState = newState;

        switch (currentState)
        {
            // Entering Profile always refetches the profile; the chain continues in
            // OnRequestProfileServerResponded and then the picture request.
            case State.Profile:
                {
                    // Bind a callback function to the AccountsManager.ServerResponded delegate.
                    AccountsManager.OnServerResponded += OnRequestProfileServerResponded;

                    // Request the profile.
                    AccountsManager.RequestProfile();
                }
                break;
            // Clearing the path means a profile update sent without choosing a new picture passes
            // null for it.
            case State.EditProfile:
                {
                    // Reset the path of the new profile picture.
                    editProfilePicPath = null;
                }
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Sign up.
    /// </summary>
    public void SignUp()
    {
        // Bind a callback function to the AccountsManager.ServerResponded delegate when sending a signup request to the server.
        AccountsManager.OnServerResponded += OnSignUpServerResponded;

        // Call the account manager to send a signup request including an email address, user name, password and display name to the server.
        AccountsManager.SignUp(signUpEmailInputField != null ? signUpEmailInputField.text : null,
            signUpUsernameInputField != null ? signUpUsernameInputField.text : null,
            signUpPasswordInputField != null ? signUpPasswordInputField.text : null, 
            signUpDisplayNameInputField != null ? signUpDisplayNameInputField.text : null);
        
        // Show the loading UI.
        LayoutManager.ShowLoadingView();
    }

    /// <summary>
    /// Log in.
    /// </summary>
    public void LogIn()
    {
        // Bind a callback function to the AccountsManager.ServerResponded delegate when sending a login request to the server.
        AccountsManager.OnServerResponded += OnLogInServerResponded;

        // Call the account manger to send a login request including a user name and a password to the server.
        AccountsManager.LogIn(logInUsernameInputField != null ? logInUsernameInputField.text : null, 
            logInPasswordInputField != null ? logInPasswordInputField.text : null);
        
        // Show the loading UI.
        LayoutManager.ShowLoadingView();
    }

    /// <summary>
    /// Log out.
    /// </summary>
    public void LogOut()
    {
        // Bind a callback function to the AccountsManager.ServerResponded delegate when sending a logout request to the server.
        AccountsManager.OnServerResponded += OnLogOutServerResponded;

        // Call the account manager to send a logout request to the server.
        AccountsManager.LogOut();
        
        // Show the loading UI.
        LayoutManager.ShowLoadingView();
    }

    /// <summary>
    /// Request the server to reset password.
    /// </summary>
    public void ResetPassword()
    {
        // Bind a callback function to the AccountsManager.ServerResponded delegate when sending a reset password request to the server.
        AccountsManager.OnServerResponded += OnResetPasswordServerResponded;

        // Call the account manager to send a reset password request to the server.
        AccountsManager.ResetPassword(resetPasswordEmailInputField != null ? resetPasswordEmailInputField.text : null);
        
        // Show the loading UI.
        LayoutManager.ShowLoadingView();
    }

    /// <summary>
    /// Add a new profile picture of the user.
    /// </summary>
    public void AddPic()
    {
        // Open file panel to allow the user to select a profile picture.
        FileBrowser.OpenFilePanel("Select an image to load", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), new[] { "jpg", "png" }, null, (bool canceled, string filePath) => 
        {
            // Record the file path.
            if (!canceled)
            {
                // The chosen path is kept so UpdateProfile can send it; the picture is only
                // previewed here, not uploaded.
                editProfilePicPath = filePath;

                if (editProfilePicImage)
                {
                    // The 2x2 size is a placeholder; LoadImage replaces the size and pixels with
                    // those of the file.
                    Texture2D texture = new Texture2D(2, 2);
                    texture.LoadImage(File.ReadAllBytes(filePath));
                    editProfilePicImage.texture = texture;
                }
            }
            else
            {
                // Cancelling drops any earlier choice and blanks the preview, so no picture path
                // is sent on the next update.
                editProfilePicPath = null;

                if (editProfilePicImage)
                {
                    editProfilePicImage.texture = null;
                }
            }  
        });
    }

    /// <summary>
    /// Request the server to update the profile.
    /// </summary>
    public void UpdateProfile()
    {
        // Bind a callback function to the AccountsManager.ServerResponded delegate when sending an update profile request to the server.
        AccountsManager.OnServerResponded += OnUpdateProfileServerResponded;

        // Call the account manager to send an profile updating request including a display name, an email address, a file path of the profile picture and a bio to the server.
        AccountsManager.UpdateProfile(editProfileDisplayNameInputField != null ? editProfileDisplayNameInputField.text : null,
            editProfileEmailInputField != null ? editProfileEmailInputField.text : null, editProfilePicPath, 
            editProfileBioInputField != null ? editProfileBioInputField.text : null);

        // Show the loading UI.
        LayoutManager.ShowLoadingView();
    }

    /// <summary>
    /// Change a password.
    /// </summary>
    public void ChangePassword()
    {
        // Bind a callback function to the AccountsManager.ServerResponded delegate when sending a change password request to the server.
        AccountsManager.OnServerResponded += OnChangePasswordServerResponded;

        // Call the account manager to send a change password request including an original password and a new password to the server.
        AccountsManager.ChangePassword(editProfileOldPasswordInputField != null ? editProfileOldPasswordInputField.text : null,
            editProfileNewPasswordInputField != null ? editProfileNewPasswordInputField.text : null);

        // Show the loading UI.
        LayoutManager.ShowLoadingView();
    }

    /// <summary>
    /// Delete an account.
    /// </summary>
    public void DeleteAccount()
    {
        // Bind a callback function to the AccountsManager.ServerResponded delegate when sending a delete account request to the server.
        AccountsManager.OnServerResponded += OnDeleteAccountServerResponded;

        // Call the account manager to send a delete account request to the server.
        AccountsManager.DeleteAccount();
        
        // Show the loading UI.
        LayoutManager.ShowLoadingView();
    }

    /// <summary>
    /// Update the UI of profile.
    /// </summary>
    private void UpdateProfileUI()
    {
        // Get the paremters needed from the account manager.
        string username = AccountsManager.GetUsername();
        // Empty strings stand in for the profile fields when no active profile is cached, so the
        // text fields are cleared instead of keeping old values.
        string displayName = string.Empty;
        string email = string.Empty;
        string bio = string.Empty;
        if (AccountsManager.ActiveProfile != null)
        {
            displayName = AccountsManager.ActiveProfile.display_name;
            email = AccountsManager.ActiveProfile.email;
            bio = AccountsManager.ActiveProfile.bio;
        }

        // If no picture file exists at the path, this 2x2 texture is shown unchanged.
        Texture2D picTexture = new Texture2D(2, 2);
        string picPath = AccountsManager.GetProfilePicPath();
        if (File.Exists(picPath))
        {
            picTexture.LoadImage(File.ReadAllBytes(picPath));
        }

        // Update the profile view UI.
        if (profileUsernameText != null)
        {
            profileUsernameText.text = username;
        }
        if (profileDisplayNameText != null)
        {
            profileDisplayNameText.text = displayName;
        }
        if (profileEmailText != null)
        {
            profileEmailText.text = email;
        }
        if (profilePicImage != null)
        {
            profilePicImage.texture = picTexture;
        }
        if (profileBioText != null)
        {
            profileBioText.text = bio;
        }

        // Update the edit profile view UI.
        if (editProfileUsernameText != null)
        {
            editProfileUsernameText.text = username;
        }
        if (editProfileDisplayNameInputField != null)
        {
            // The edit fields get the current values as placeholders, not as text, so an untouched
            // field submits an empty string.
            editProfileDisplayNameInputField.placeholder.GetComponent<Text>().text = displayName;
        }
        if (editProfileEmailInputField != null)
        {
            editProfileEmailInputField.placeholder.GetComponent<Text>().text = email;
        }
        if (editProfilePicImage != null)
        {
            // Both raw images share the same texture object.
            editProfilePicImage.texture = picTexture;
        }
        if (editProfileBioInputField != null)
        {
            editProfileBioInputField.placeholder.GetComponent<Text>().text = bio;
        }
    }

    /// <summary>
    /// The callback of sign up response. If the server process the sign up request sucessfully, the controller will send an login request automatically.
    /// </summary>
    /// <param name="status">The code sent by the server to represent if the request is processed.</param>
    private void OnSignUpServerResponded(AccountsManager.Status status)
    {
        // Unbind the callback function from the AccountsManager.ServerResponded delegate to prevent another calling to this function.
        AccountsManager.OnServerResponded -= OnSignUpServerResponded;

        // Hide the loading UI unless a log-in is chained, whose callback pops it.
        if (status != AccountsManager.Status.success && ViewManager.GetCurrentView() == ViewManager.ViewType.Loading)
        {
            ViewManager.PopView();
        }

        // Parse the status returned by the server.
        switch (status)
        {
            case AccountsManager.Status.none:
                break;
            // On success the same username and password are sent as a log-in; the loading view is
            // still up and is popped by OnLogInServerResponded.
            case AccountsManager.Status.success:
                {
                    // Bind a callback function to the AccountsManager.ServerResponded delegate when sending an login request to the server.
                    AccountsManager.OnServerResponded += OnLogInServerResponded;

                    // Call the account manager to send a login request including a user name and a password to the server. Don't need to show the loading UI again.
                    AccountsManager.LogIn(signUpUsernameInputField != null ? signUpUsernameInputField.text : null, 
                        signUpPasswordInputField != null ? signUpPasswordInputField.text : null);
                }
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// The callback of log in response. If the server process the login request sucessfully, the controller will show the profile view.
    /// </summary>
    /// <param name="status">The code sent by the server to represent if the request is processed.</param>
    private void OnLogInServerResponded(AccountsManager.Status status)
    {
        // Unbind the callback function from the AccountsManager.ServerResponded delegate to prevent another calling to this function.
        AccountsManager.OnServerResponded -= OnLogInServerResponded;
        
        // Hide the loading UI if the request comes from naviagtion.
        if (ViewManager.GetCurrentView() == ViewManager.ViewType.Loading)
        {
            // Only a Loading view is popped, so a log-in started without a loading view leaves the
            // current view alone.
            ViewManager.PopView();
        }

        // Parse the status returned by the server.
        switch (status)
        {
            // For none and failure statuses the controller stays in its current state; only
            // success changes the view.
            case AccountsManager.Status.none:
                break;
            case AccountsManager.Status.success:
                {
                    // Switch the profile view.
                    SetState((int)State.Profile);
                }
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// The callback of log out response. If the server process the logout request sucessfully, the controller will show the login view.
    /// </summary>
    /// <param name="status">The code sent by the server to represent if the request is processed.</param>
    private void OnLogOutServerResponded(AccountsManager.Status status)
    {
        // Unbind the callback from the AccountsManager.ServerResponded delegate to prevent another calling to this function.
        AccountsManager.OnServerResponded -= OnLogOutServerResponded;

        // Hide the loading UI.
        if (ViewManager.GetCurrentView() == ViewManager.ViewType.Loading)
        {
            // The loading view is popped for every status, so a failed log-out returns to the same
            // view.
            ViewManager.PopView();
        }

        // Parse the status returned by the server.
        switch (status)
        {
            case AccountsManager.Status.none:
                break;
            case AccountsManager.Status.success:
                {
                    // Switch the login view.
                    SetState((int)State.LogIn);
                }
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// The callback of the profile request response. If the server process the profile request sucessfully, the controller will request the server for the profile picture.
    /// </summary>
    /// <param name="status">The code sent by the server to represent if the request is processed.</param>
    private void OnRequestProfileServerResponded(AccountsManager.Status status)
    {
        // Unbind the callback from the AccountsManager.ServerResponded delegate to prevent another calling to this function.
        AccountsManager.OnServerResponded -= OnRequestProfileServerResponded;

        // Parse the status returned by the server.
        switch (status)
        {
            // A failed profile request ends the chain here without popping any view, and the
            // picture request is not sent.
            case AccountsManager.Status.none:
                break;
            // The picture is fetched only after the profile succeeds; both callbacks are
            // registered one at a time so each response reaches one handler.
            case AccountsManager.Status.success:
                {
                    // Bind a callback functino to the AccountsManager.ServerResponded delegate when sending a profile picture request to the server.
                    AccountsManager.OnServerResponded += OnRequestProfilePicServerResponded;

                    // Call the account manager to send a profile picture request to the server.
                    AccountsManager.RequestProfilePic();
                }
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// The callback of the profile picture request response. Unless the server returned no status, the controller will update the user interface.
    /// </summary>
    /// <param name="status">The code sent by the server to represent if the request is processed.</param>
    private void OnRequestProfilePicServerResponded(AccountsManager.Status status)
    {
        // Unbind the callback from the AccountsManager.ServerResponded delegate to prevent another calling to this function.
        AccountsManager.OnServerResponded -= OnRequestProfilePicServerResponded;

        // Hide the loading UI if the request comes from naviagtion.
        if (ViewManager.GetCurrentView() == ViewManager.ViewType.Loading)
        {
            ViewManager.PopView();
        }

        // Parse the status returned by the server.
        switch (status)
        {
            // Unlike the other callbacks, every status except none refreshes the UI, so a failed
            // picture request still redraws the profile fields.
            case AccountsManager.Status.none:
                break;
            default:
                {
                    // Update the UI with parameters returned by the server.
                    UpdateProfileUI();
                }
                break;
        }
    }

    /// <summary>
    /// The callback of reset password response. If the server process the reset password request sucessfully, the controller will show the login view.
    /// </summary>
    /// <param name="status">The code sent by the server to represent if the request is processed</param>
    private void OnResetPasswordServerResponded(AccountsManager.Status status)
    {
        // Unbind the callback from the AccountsManager.ServerResponded delegate to pervent another calling to this function.
        AccountsManager.OnServerResponded -= OnResetPasswordServerResponded;

        // Hide the loading UI.
        if (ViewManager.GetCurrentView() == ViewManager.ViewType.Loading)
        {
            // The loading view is popped for any status; only success moves back to the log-in
            // view.
            ViewManager.PopView();
        }
        
        // Parse the status returned by the server.
        switch (status)
        {
            case AccountsManager.Status.none:
                break;
            case AccountsManager.Status.success:
                {
                    // Switch to the login view.
                    SetState((int)State.LogIn);
                }
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// The callback of the update profile response. If the server process the update profile request sucessfully, the controller will show the profile view.
    /// </summary>
    /// <param name="status">The code sent by the server to represent if the request is processed.</param>
    private void OnUpdateProfileServerResponded(AccountsManager.Status status)
    {
        // Unbind the callback from the AccountsManager.ServerResponded delegate to prevent another calling to this function.
        AccountsManager.OnServerResponded -= OnUpdateProfileServerResponded;

        // Hide the loading UI.
        if (ViewManager.GetCurrentView() == ViewManager.ViewType.Loading)
        {
            ViewManager.PopView();
        }

        // Parse the status returned by the server.
        switch (status)
        {
            case AccountsManager.Status.none:
                break;
            // Returning to Profile triggers a new profile and picture request, which refreshes the
            // UI with the saved values.
            case AccountsManager.Status.success:
                {
                    // Switch to the profile view.
                    SetState((int)State.Profile);
                }
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// The callback of the change password response. If the server process the change password request sucessfully, the controller will log in automatically with the new password.
    /// </summary>
    /// <param name="status">The code sent by the server to represent if the request is processed.</param>
    private void OnChangePasswordServerResponded(AccountsManager.Status status)
    {
        // Unbind the callback from the AccountsManager.ServerResponded delegate to prevent another calling to this function.
        AccountsManager.OnServerResponded -= OnChangePasswordServerResponded;

        // Hide the loading UI unless a log-in is chained, whose callback pops it.
        if (status != AccountsManager.Status.success && ViewManager.GetCurrentView() == ViewManager.ViewType.Loading)
        {
            ViewManager.PopView();
        }

        // Parse the status returned by the server.
        switch (status)
        {
            case AccountsManager.Status.none:
                break;
            // The stored username and the new password are sent as a log-in, so the new password
            // field must not be cleared before this runs.
            case AccountsManager.Status.success:
                {
                    // Bind a callback function to the AccountsManager.ServerResponded delegate when sending an login request to the server.
                    AccountsManager.OnServerResponded += OnLogInServerResponded;

                    // Call the account manager to send a login request including a user name and a password to the server. Don't need to show the loading UI again.
                    AccountsManager.LogIn(AccountsManager.GetUsername(),
                        editProfileNewPasswordInputField != null ? editProfileNewPasswordInputField.text : null);
                }
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// The callback of the delete account response. If the server process the delete account request sucessfully, the controler wil show the sign up view. 
    /// </summary>
    /// <param name="status">The code sent by the server to represent if the request is processed.</param>
    private void OnDeleteAccountServerResponded(AccountsManager.Status status)
    {
        // Unbind the callback from the AccountsManager.ServerResponded delegate to prevent another calling to this function.
        AccountsManager.OnServerResponded -= OnDeleteAccountServerResponded;

        // Hide the loading UI.
        if (ViewManager.GetCurrentView() == ViewManager.ViewType.Loading)
        {
            ViewManager.PopView();
        }

        // Parse the status returned by the server.
        switch (status)
        {
            case AccountsManager.Status.none:
                break;
            // After deletion the sign-up view is shown rather than the log-in view.
            case AccountsManager.Status.success:
                {
                    // Switch to the sign up view.
                    SetState((int)State.SignUp);
                }
                break;
            default:
                break;
        }
    }
}
