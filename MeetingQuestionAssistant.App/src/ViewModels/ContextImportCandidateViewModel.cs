using MeetingQuestionAssistant.Core.Models;

namespace MeetingQuestionAssistant.App.ViewModels;

/// <summary>
/// Wraps one proposed context entry for review. New candidates start selected, so they are included
/// unless the user unticks them.
/// </summary>
public sealed class ContextImportCandidateViewModel(CandidatePersonalContextEntry candidate) : ObservableObject
{
    private CandidatePersonalContextEntry _candidate = candidate;
    private bool _isSelected = true;

    public CandidatePersonalContextEntry Candidate => _candidate;

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public string Category => _candidate.Category;
    public string Title => _candidate.Title;
    public string Content => _candidate.Content;
    public string Tags => string.Join(", ", _candidate.Tags);
    public string Source => _candidate.SourceDescription;
    public string Scope => _candidate.Scope == PersonalContextScope.Reusable
        ? "Reusable"
        : "Selected profile";
    /// <summary>
    /// A confidence of 0.85 shows as "85 %" in the current culture. A missing confidence shows
    /// "n/a".
    /// </summary>
    public string Confidence => _candidate.ExtractionConfidence?.ToString("P0") ?? "n/a";
    public string ReviewState => _candidate.ReviewState.ToString();

    /// <summary>
    /// A replaced candidate is unselected, so it is not imported again in the same pass. Every
    /// field read from the candidate is notified, so the screen shows the new one whole.
    /// </summary>
    public void Replace(CandidatePersonalContextEntry candidate)
    {
        _candidate = candidate;
        IsSelected = false;
        OnPropertyChanged(nameof(Candidate));
        OnPropertyChanged(nameof(ReviewState));
        OnPropertyChanged(nameof(Scope));
        OnPropertyChanged(nameof(Category));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Content));
        OnPropertyChanged(nameof(Tags));
        OnPropertyChanged(nameof(Source));
        OnPropertyChanged(nameof(Confidence));
    }
}
