/*
 * Sign-in window that copies each password box's text into the view model on every change and
 * prefills the password from the saved login. When the view model stops being busy, both boxes are
 * emptied.
 */
using System.ComponentModel;
using System.Windows;
using MeetingQuestionAssistant.App.ViewModels;

namespace MeetingQuestionAssistant.App;

public partial class SignInWindow : Window
{
    private readonly AuthenticationViewModel _viewModel;

    public SignInWindow(AuthenticationViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
        // Prefill runs after InitializeComponent, because PasswordInput exists only once the XAML
        // is loaded.
        PasswordInput.Password = viewModel.LoadSavedPasswordForPrefill();
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        // Unsubscribing on Closed stops the view model's event from keeping a reference to the
        // closed window.
        Closed += (_, _) => viewModel.PropertyChanged -= OnViewModelPropertyChanged;
    }

    private void OnPasswordChanged(object sender, RoutedEventArgs e) => _viewModel.SetPassword(PasswordInput.Password);

    private void OnConfirmPasswordChanged(object sender, RoutedEventArgs e) => _viewModel.SetConfirmPassword(ConfirmPasswordInput.Password);

    // The view model wipes both passwords when an attempt ends, so the boxes are emptied to match.
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AuthenticationViewModel.IsBusy) && !_viewModel.IsBusy)
        {
            PasswordInput.Clear();
            ConfirmPasswordInput.Clear();
        }
    }
}
