/*
 * A dialog edits one kind of link on copies and writes them back to the caller's collection on OK.
 * Manual links are those with a Target_id; Url links have no Target_id but a non-empty Url.
 * LinkDialog takes its EditLinkModel from the DataContext and passes itself and three data
 * templates to it through setup. setup must run before the commands are used, because they read
 * what it stores. A row switches between display and editing by replacing the ContentTemplate of
 * its ContentPresenter, which is found by a depth-first search of the visual tree. Loading appends
 * a blank row (Id 0) in edit mode, and saving that row appends the next one.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using QuadaNor.Model;

using QuadaNor.Properties;
using QuadaNor.ViewModel;

namespace QuadaNor.Dialog
{
    public class EditLinkModel : ObservableObject
    {
        private bool ready = false;
        private LinkDialog linkDialog;
        private LinkType linkType;
        private DataTemplate DefaultDataTemplate;
        private DataTemplate UrlDataTemplate;
        private DataTemplate ManualDataTemplate;

        /// <summary>
        /// The dialog constructor assigns a new collection here and fills it with copies. OK_Click
        /// reads the edited rows back from it.
        /// </summary>
        private LinkCollection links = new LinkCollection();
        public LinkCollection Links
        {
            get { return links; }
            set
            {
                SetProperty(ref links, value, "Links");
            }
        }

        /// <summary>
        /// This stores the dialog for confirm dialogs and new rows, and stores the link kind that
        /// picks the Manual or Url edit template.
        /// </summary>
        public void setup(LinkDialog view, LinkType type, DataTemplate defaultDataTemplate, DataTemplate urlDataTemplate, DataTemplate manualDataTemplate)
        {
            linkDialog = view;
            linkType = type;
            DefaultDataTemplate= defaultDataTemplate;
            UrlDataTemplate = urlDataTemplate;
            ManualDataTemplate = manualDataTemplate;
            ready = true;
        }

        private ICommand editCommand;
        /// <summary>
        /// Each command is created on first read and then cached. Each takes the row's ListBoxItem
        /// as its parameter.
        /// </summary>
        public ICommand EditCommand => editCommand ?? (editCommand = new RelayCommand<ListBoxItem>(item => edit(item)));

        private ICommand deleteCommand;
        public ICommand DeleteCommand => deleteCommand ?? (deleteCommand = new RelayCommand<ListBoxItem>(item => delete(item)));

        private ICommand saveCommand;
        public ICommand SaveCommand => saveCommand ?? (saveCommand = new RelayCommand<ListBoxItem>(item => save(item)));

        private ICommand cancelCommand;
        public ICommand CancelCommand => cancelCommand ?? (cancelCommand = new RelayCommand<ListBoxItem>(item => cancel(item)));

        /// <summary>
        /// Swaps the row to the Manual or Url editing template; rows whose content is not a
        /// IxranexLink are ignored.
        /// </summary>
        private void edit(ListBoxItem item)
        {
            if(item!=null)
            {
                if (item.Content is IxranexLink)
                {
                    IxranexLink link = item.Content as IxranexLink;
                    ContentPresenter cp = this.FindVisualChild<ContentPresenter>(item);
                    // Only this row's presenter gets the new template. The bound link object stays
                    // the same.
                    cp.ContentTemplate = (linkType == LinkType.Manual) ? ManualDataTemplate : UrlDataTemplate;
                }
            }
        }

        /// <summary>
        /// Unlike edit and save, item and its content are used without a null check. A confirmed
        /// delete removes the row.
        /// </summary>
        private void delete(ListBoxItem item)
        {
            IxranexLink ixranexLink = item.Content as IxranexLink;
            string message = string.Format(Resources.ConfirmMessage, (linkType == LinkType.Manual) ? Resources.LinkEditManualLink : Resources.LinkEditUrlLink, ixranexLink.Title);
            ConfirmDialog dialog = new ConfirmDialog(linkDialog, message);
            // ShowDialog returns bool?, so == true treats both false and null as not confirmed.
            if (dialog.ShowDialog() == true)
            {
                // This removes the copy from the edit list only. The caller's collection changes
                // only when OK_Click runs.
                Links.Remove(ixranexLink);
            }
        }

        /// <summary>
        /// Saving returns the row to the display template. A row with Id 0 is the blank row added
        /// on load or by the previous save. Saving it also appends a new blank row, which is
        /// selected, scrolled into view and put into edit mode, so an empty row stays at the end.
        /// </summary>
        private void save(ListBoxItem item)
        {
            if (item != null)
            {
                if (item.Content is IxranexLink)
                {
                    IxranexLink ixranexLink = item.Content as IxranexLink;
                    ContentPresenter cp = this.FindVisualChild<ContentPresenter>(item);
                    cp.ContentTemplate = DefaultDataTemplate;
                    // Marking the row -1 lets OK_Click keep it, because OK_Click drops only rows
                    // that still have Id 0.
                    if (ixranexLink.Id == 0)
                    {
                        ixranexLink.Id = -1;
                        // AddNewLink drains the dispatcher before it returns, so the new row's
                        // container has usually been generated by the time ContainerFromItem runs
                        // below.
                        IxranexLink newLink = linkDialog.AddNewLink();
                        linkDialog.SelectLink(newLink);
                        // The container can still be missing in a long virtualized list; the new row
                        // then keeps its default template, as in AddNewLink.
                        ListBoxItem listBoxItem = linkDialog.listbox.ItemContainerGenerator.ContainerFromItem(newLink) as ListBoxItem;
                        if (listBoxItem != null)
                        {
                            ContentPresenter cp2 = this.FindVisualChild<ContentPresenter>(listBoxItem);
                            cp2.ContentTemplate = (linkType == LinkType.Manual) ? ManualDataTemplate : UrlDataTemplate;
                        }
                    }
                }
            }
        }

        private void cancel(ListBoxItem item)
        {
        }

        /// <summary>
        /// This is a depth-first search in which each child is tested before its own descendants.
        /// The first match in that order wins. It returns null for a leaf, or when no descendant
        /// has the requested type.
        /// </summary>
        public childItem FindVisualChild<childItem>(DependencyObject obj)
            where childItem : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);

                if (child != null && child is childItem)
                {
                    return (childItem)child;
                }
                else
                {
                    childItem childOfChild = FindVisualChild<childItem>(child);

                    if (childOfChild != null)
                        return childOfChild;
                }
            }

            return null;
        }
    }

    public partial class LinkDialog : QuadaNorLib.GoogleAnalyticsWindow
    {
        private EditLinkModel model;
        /// <summary>
        /// The templates are looked up once in the constructor and shared with the model, so the
        /// dialog and the model switch rows to the same instances.
        /// </summary>
        private DataTemplate DefaultDataTemplate;
        private DataTemplate UrlDataTemplate;
        private DataTemplate ManualDataTemplate;
        private LinkType linkType;
        /// <summary>
        /// This is the caller's collection. Only OK_Click changes it.
        /// </summary>
        private LinkCollection links;

        /// <summary>
        /// Builds the edit list from copies of the given links, so edits do not touch _links until
        /// OK hands them back into it.
        /// </summary>
        public LinkDialog(Window _owner, LinkType _linkType, LinkCollection _links)
        {
            InitializeComponent();

            // The model comes from the DataContext set in XAML, so InitializeComponent must run
            // first.
            model = DataContext as EditLinkModel;

            // FindResource throws if a key is missing. The as-cast gives null only when the
            // resource has another type.
            DefaultDataTemplate = FindResource("DefaultDataTemplate") as DataTemplate;
            UrlDataTemplate = FindResource("UrlDataTemplate") as DataTemplate;
            ManualDataTemplate = FindResource("ManualDataTemplate") as DataTemplate;
            model.setup(this, _linkType, DefaultDataTemplate, UrlDataTemplate, ManualDataTemplate);

            Owner = _owner;
            linkType = _linkType;
            links = _links;

            // A LinkType other than Url or Manual leaves the titles unset, and the loop below
            // copies no links for it.
            switch (_linkType)
            {
                case LinkType.Url:
                    Title = txtTitle.Text = Properties.Resources.LinkEditUrlTitle;
                    break;
                case LinkType.Manual:
                    Title = txtTitle.Text = Properties.Resources.LinkEditManualTitle;
                    break;
                default:
                    break;
            }

            model.Links = new LinkCollection();
            if (links != null)
            {
                foreach (IxranexLink ixranexLink in links)
                {
                    if (linkType == LinkType.Manual)
                    {
                        if (ixranexLink.Target_id.HasValue == true)
                        {
                            IxranexLink t2 = new IxranexLink(ixranexLink);
                            model.Links.Add(t2);
                        }
                    }
                    else if (linkType == LinkType.Url)
                    {
                        // This is the Url kind: no Target_id and a non-empty Url. A link with both
                        // a Target_id and a Url counts as Manual.
                        if (ixranexLink.Target_id == null
                            && string.IsNullOrEmpty(ixranexLink.Url) == false)
                        {
                            IxranexLink t2 = new IxranexLink(ixranexLink);
                            model.Links.Add(t2);
                        }
                    }
                }
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The blank edit row is added once the window has loaded, when the list can generate
            // containers for it.
            AddNewLink();
        }

        public IxranexLink AddNewLink()
        {
            IxranexLink t = new IxranexLink();
            model.Links.Add(t);
            // Invoking an empty action at Background priority blocks until the higher-priority
            // work queued on the dispatcher, such as layout and render, has run. That gives the
            // ListBox a chance to generate the new row's container before ContainerFromItem runs.
            Application.Current.Dispatcher.Invoke(new Action(() => { }), System.Windows.Threading.DispatcherPriority.Background);

            ListBoxItem listBoxItem = listbox.ItemContainerGenerator.ContainerFromItem(t) as ListBoxItem;
            // If no container exists yet, the row keeps the default template.
            if(listBoxItem!=null)
            {
                ContentPresenter cp = model.FindVisualChild<ContentPresenter>(listBoxItem);
                cp.ContentTemplate = (linkType == LinkType.Manual) ? ManualDataTemplate : UrlDataTemplate;
            }
            return t;
        }

        public void SelectLink(IxranexLink link)
        {
            listbox.SelectedItem = link;
            // The new blank row may sit below the visible part of the list, so it is selected
            // first and then scrolled into view.
            listbox.ScrollIntoView(link);
        }

        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        /// <summary>
        /// OK hands the edited links back into the given collection: the links of this dialog's kind
        /// are replaced by the saved rows (the blank row, Id 0, is left out), those of the other kind
        /// stay. OK and Cancel both close without setting DialogResult.
        /// </summary>
        private void OK_Click(object sender, RoutedEventArgs e)
        {
            if (links != null)
            {
                // The loop walks backwards so that RemoveAt does not shift indexes still to be
                // visited. Example in Url mode with [Url A, Manual B, Url C]: i=2 removes C, i=1
                // keeps B, and i=0 removes A, leaving [B].
                for (int i = links.Count - 1; i >= 0; i--)
                {
                    if (isOfKind(links[i]))
                        links.RemoveAt(i);
                }
                foreach (IxranexLink ixranexLink in model.Links)
                {
                    // Checking isOfKind again drops rows whose edits changed their kind. For
                    // example, a Url row whose Url was cleared is left out, and so is a row whose
                    // edits leave it the other kind.
                    if (ixranexLink.Id != 0 && isOfKind(ixranexLink))
                        links.Add(ixranexLink);
                }
            }
            Close();
        }

        /// <summary>
        /// The same test the constructor picks the links to edit by.
        /// </summary>
        private bool isOfKind(IxranexLink ixranexLink)
        {
            if (linkType == LinkType.Manual)
                return ixranexLink.Target_id.HasValue;
            return ixranexLink.Target_id == null && !string.IsNullOrEmpty(ixranexLink.Url);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // This closes without touching links, so the edited copies are simply dropped.
            Close();
        }
    }
}
