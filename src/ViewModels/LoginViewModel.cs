using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JallaRel.Services.Auth;

namespace JallaRel.ViewModels;

/// <summary>
/// Powers the sign-in screen that gates access to the app. Once
/// authentication succeeds we raise <see cref="SignedIn"/> so the window
/// can swap to the main view.
/// </summary>
public partial class LoginViewModel : ViewModelBase
{
    private readonly AuthService _auth;

    /// <summary>
    /// Builds the real HTTP auth client and file token store, so this constructor always talks to
    /// the live auth service.
    /// </summary>
    public LoginViewModel()
        : this(new AuthService(
            new HttpSupabaseAuthClient(new HttpClient()),
            new FileAuthTokenStore()))
    {
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SignInCommand))]
    private string _email = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SignInCommand))]
    private string _password = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SignInCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string? _errorMessage;

    public LoginViewModel(AuthService auth)
    {
        _auth = auth;
    }

    /// <summary>Raised once the user has a valid session and can proceed to the app.</summary>
    public event Action? SignedIn;

    [RelayCommand(CanExecute = nameof(CanSignIn))]
    private async Task SignInAsync()
    {
        // Setting IsBusy re-evaluates CanSignIn, which disables the command and blocks a second
        // submit while this one is in flight.
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // Only the email is trimmed; spaces in the password are kept as typed.
            await _auth.SignInAsync(Email.Trim(), Password);
            // Reached only when SignInAsync does not throw.
            SignedIn?.Invoke();
        }
        catch (SupabaseAuthException ex)
        {
            // Show the friendly reason returned to us (not yet verified,
            // wrong password, ...) directly; these are already user-readable.
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            ErrorMessage = "Sign-in failed: " + ex.Message;
        }
        finally
        {
            // Always cleared, so the command re-enables after a failed attempt.
            IsBusy = false;
        }
    }

    /// <summary>
    /// The password check is IsNullOrEmpty, so a password of only spaces still enables sign-in.
    /// </summary>
    private bool CanSignIn() => !IsBusy
        && !string.IsNullOrWhiteSpace(Email)
        && !string.IsNullOrEmpty(Password);
}
