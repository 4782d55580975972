/*
 * Code-behind for the login window: it focuses the email box on open, closes the window once the
 * bound LoginViewModel raises SignedIn, runs the sign-in command on Enter in the password box, and
 * opens the sign-up page externally.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using JallaRel.ViewModels;
using System;
using System.Diagnostics;

namespace JallaRel.Views;

public partial class LoginWindow : Window
{
	public LoginWindow()
	{
		InitializeComponent();
		WindowShortcuts.EnableStandardShortcuts(this);
		Opened += (_, _) => EmailBox.Focus();
		DataContextChanged += OnDataContextChanged;
	}

	private void OnDataContextChanged(object? sender, EventArgs e)
	{
		if (DataContext is LoginViewModel vm)
		{
			vm.SignedIn += OnSignedIn;
		}
	}

	private void OnSignedIn()
	{
		Close();
	}

	private void OnPasswordKeyDown(object? sender, KeyEventArgs e)
	{
		if (e.Key != Key.Enter)
		{
			return;
		}

		if (DataContext is LoginViewModel vm && vm.SignInCommand.CanExecute(null))
		{
			vm.SignInCommand.Execute(null);
			// Enter is marked handled only when the command actually ran, so otherwise it keeps
			// routing.
			e.Handled = true;
		}
	}

	private void OnSignUpLinkClicked(object? sender, RoutedEventArgs e)
	{
		const string signUpUrl = "https://signup-portal.example/signup";
		// UseShellExecute lets the operating system open the address in the default browser.
		Process.Start(new ProcessStartInfo { FileName = signUpUrl, UseShellExecute = true });
	}
}
