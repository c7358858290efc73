namespace QuadaNor.ViewModel
{
    /// <summary>
    /// Base of MainViewModel, which XAML creates with its parameterless constructor. Property
    /// change notification comes from ObservableObject (RaisePropertyChanged, SetProperty).
    /// </summary>
    public class ViewModelBase : ObservableObject
    {
    }
}
