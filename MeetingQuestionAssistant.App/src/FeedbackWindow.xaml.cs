/*
 * Hosts the feedback form; the view model becomes its DataContext before the XAML loads.
 */
using System.Windows;
using MeetingQuestionAssistant.App.ViewModels;

namespace MeetingQuestionAssistant.App;

public partial class FeedbackWindow : Window
{
    public FeedbackWindow(FeedbackViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
    }
}
