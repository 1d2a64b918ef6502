/*
 * Modal dialog for an available update, bound to a view model whose dismiss action closes this
 * window; Escape is swallowed when the update is required.
 */
using MeetingQuestionAssistant.App.ViewModels;
using MeetingQuestionAssistant.Core.Models;
using System.Windows;
using System.Windows.Input;

namespace MeetingQuestionAssistant.App;

public partial class UpdateWindow : Window
{
    private readonly ApplicationUpdateViewModel _viewModel;

    public UpdateWindow(ApplicationUpdate update)
    {
        InitializeComponent();
        _viewModel = new ApplicationUpdateViewModel(update, Close);
        DataContext = _viewModel;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_viewModel.IsRequired && e.Key == Key.Escape)
            e.Handled = true;
    }
}
