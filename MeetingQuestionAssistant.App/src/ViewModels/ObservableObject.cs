/*
 * Base for view models. SetProperty stores a value and raises PropertyChanged with the calling
 * property's name only when the value actually changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MeetingQuestionAssistant.App.ViewModels;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
    {
        // Uses the type's default equality, so for classes without an Equals override this
        // compares references. An equal value raises no event and returns false.
        if (EqualityComparer<T>.Default.Equals(storage, value))
        {
            return false;
        }

        storage = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
