/*
 * Shows meter connection rows held in an observable collection, each tied by CatalogId to a
 * MeterCatalog entry. Cell edits are written straight to the catalogue as the user types.
 * Focus-loss handlers tidy values and re-run EnConnectBtnIfSelRowValid, which enables the owning
 * dialog's Connect button only for a selected TCP/IP row whose address passes the check. That
 * check is cached in the catalogue's IpAddressVerified flag, and editing the address clears it.
 * Header clicks sort the default collection view and save the choice to the registry, and the
 * search box filters the same view.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Helpers;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.LDCommon.Properties;
using BrireTo.SelmeVex.LDCommon.Utilities;

namespace BrireTo.SelmeVex.G4.Views
{
    public partial class ConnectionTableView : UserControl
    {
        /// <summary>
        /// The constructor makes this list the ItemsSource, so its default collection view is the
        /// one that sorting and filtering act on.
        /// </summary>
        private ObservableCollection<ConnectionParameters> _connectionParamsList = new ObservableCollection<ConnectionParameters>();
        public ObservableCollection<ConnectionParameters> ConnectionParamsList => _connectionParamsList;
        /// <summary>
        /// Mask shown in place of a hidden password; tbPassword_TextChanged never stores text equal
        /// to it, so showing the mask does not replace the saved password.
        /// </summary>
        public const string HIDE_PWD = "********";
        public const string HIDE_NO_PWD = "        ";
        /// <summary>
        /// Kept by SortByColumn so that a second click on the same header flips the direction,
        /// while a click on a different header starts ascending.
        /// </summary>
        private GridViewColumnHeader _lastColumnClicked = null;
        private ListSortDirection _lastDirection = ListSortDirection.Ascending;
        /// <summary>
        /// Net count of outstanding binding validation errors, raised and lowered by
        /// Validation_Error; zero means none are pending.
        /// </summary>
        public int Errors = 0;

        private OpenNewMeterDialog newMeterDlg;
        /// <summary>
        /// Row index recorded by tbPassword_GotFocus and read back by tbPassword_LostFocus; it is 0
        /// until a password cell first gains focus.
        /// </summary>
        private int LastSelectedIndex;
        /// <summary>
        /// Becomes true once AddMeterButton_Click creates a catalogue entry; removing a row does
        /// not set it.
        /// </summary>
        public bool meterListModified = false;

        public LDCommon.Legacy.MeterType meterType { get; set; }

        #region Construtors

        /// <summary>
        /// The dialog is kept so its connection type can be read and its Connect button driven; the
        /// search panel is shown only for TCP/IP.
        /// </summary>
        public ConnectionTableView(OpenNewMeterDialog _newMeterDlg)
        {
            InitializeComponent();

            meterListModified = false;      // this dialog box exclusively sets this flag
            AddMeterButton.IsEnabled = false;
            RemoveMeterButton.IsEnabled = false;

            this.newMeterDlg = _newMeterDlg;
            if (this.newMeterDlg.connectionType == ConnectionTypes.TCPIP )
            {
                FilterPanel.Visibility = Visibility.Visible;
            }
            else
            {
                FilterPanel.Visibility = Visibility.Collapsed;
            }
            dlgConnectionTable.ItemsSource = _connectionParamsList;

        }
        #endregion
        #region Event Handlers

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Sets the Connect button from whichever row is already selected when the control
            // first loads.
            EnConnectBtnIfSelRowValid();

        }


        #region Sorting function

        private void SortClick(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader columnClicked = e.OriginalSource as GridViewColumnHeader; ;
            SortByColumn(columnClicked);
        }

        /// <summary>
        /// A sortDir of "ASC" or "DEC" forces the direction; any other value, including the default
        /// empty string, leaves the toggle result in place.
        /// </summary>
        public void SortByColumn(GridViewColumnHeader columnClicked, string sortDir = "")
        {
            try
            {
                if (columnClicked != null)
                {
                    ListSortDirection direction;
                    string fieldName = columnClicked.Tag as string;
                    // A Padding header is the filler to the right of the last column and has no
                    // field to sort on, so clicks on it are ignored.
                    if (columnClicked.Role != GridViewColumnHeaderRole.Padding)
                    {
                        if (columnClicked != _lastColumnClicked)
                        {
                            direction = ListSortDirection.Ascending;
                        }
                        else
                        {
                            if (_lastDirection == ListSortDirection.Ascending)
                            {
                                direction = ListSortDirection.Descending;
                            }
                            else
                            {
                                direction = ListSortDirection.Ascending;
                            }
                        }
                        // This switch runs after the toggle, so a forced direction wins even on a
                        // repeat click of the same header.
                        switch (sortDir)
                        {
                            case "ASC":
                                direction = ListSortDirection.Ascending;
                                break;
                            case "DEC":
                                direction = ListSortDirection.Descending;
                                break;
                        }
                        // The Tag is a property prefix followed by "Field", so "NameField" gives
                        // "Name"; a null Tag or one without "Field" throws, and the catch below
                        // only writes the message to debug output.
                        string sortBy = fieldName.Substring(0, fieldName.IndexOf("Field"));
                        if (sortBy != null)
                        {
                            // The saved value keeps the column prefix, so "Name" is recorded even
                            // though the view sorts on the MeterName property.
                            App.LastTcpColumnSort = sortBy;
                            if (sortBy == "Name")
                            {
                                sortBy = "MeterName";
                            }
                            Sort(sortBy, direction);
                            _lastColumnClicked = columnClicked;
                            _lastDirection = direction;
                            string sortDirString = (direction == ListSortDirection.Ascending ? "ASC" : "DEC");
                            App.LastTcpColumnSortDir = sortDirString;
                            // The registry value has the form prefix:direction, for example
                            // "Name:DEC" after a second click on the name header.
                            RegistryAccess.Set(ApplicationRegistry.Path("G4"), "LastTcpColSort", String.Format("{0}:{1}", App.LastTcpColumnSort, sortDirString));

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);

            }
        }

        private void Sort(string sortBy, ListSortDirection direction)
        {
            ICollectionView dataView = CollectionViewSource.GetDefaultView(dlgConnectionTable.ItemsSource);

            // Clearing first leaves a single sort key, so the previously sorted column does not
            // act as a tie-breaker.
            dataView.SortDescriptions.Clear();
            SortDescription sd = new SortDescription(sortBy, direction);

            dataView.SortDescriptions.Add(sd);
            dataView.Refresh();
        }

        #endregion

        #region Button Handlers

        private void AddMeterButton_Click(object sender, RoutedEventArgs e)
        {
            // With a filter active, the new row could be hidden as soon as it is added.
            ClearFilter_Click(null, null); // need to see all entries to add a new one

            meterListModified = true;
            // The catalogue entry is created first because its index becomes the row's CatalogId,
            // which every cell handler uses to write edits back.
            int newMeterCatIdx = MeterCatalog.Insert(new MeterUniqueId());
            MeterCatalog.SetProperty(newMeterCatIdx, "Model", meterType);
            MeterCatalog.SetProperty(newMeterCatIdx, "ConnectionState", MeterUniqueId.ConnectionStates.Unknown);
            MeterCatalog.SetProperty(newMeterCatIdx, "AvailConnections", MeterUniqueId.AvailConnTypes.TCPIP );
            ConnectionParameters mc = new ConnectionParameters()
            {
                CatalogId = newMeterCatIdx,
                MeterName = BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_ENTER_NAME_FOR_METER,
                SerialNumber = "",
                IpAddress = "",
                Port = "80",
                Password = "",
                MeterType = meterType.ToString(),
                LastConnected = null
            };
            // The row's default port text "80" is stored in the catalogue as the integer 80, so
            // the row and its catalogue entry start out matching.
            MeterCatalog.SetProperty<int>(newMeterCatIdx, "Port", int.Parse(mc.Port));

            // Inserting at 0 puts the row first in the source list, but with a sort active its
            // shown position can differ, which is why the view is scrolled to the selected item.
            ConnectionParamsList.Insert(0, mc);
            dlgConnectionTable.SelectedItem = mc;

            /// Bring new row into view and focus it on the first element - Name
            dlgConnectionTable.ScrollIntoView(dlgConnectionTable.Items[dlgConnectionTable.SelectedIndex]);
            // ContainerFromItem returns null when the row's container has not been generated yet,
            // and in that case focus is simply not moved.
            ListViewItem lvItem = (ListViewItem)dlgConnectionTable.ItemContainerGenerator.ContainerFromItem(dlgConnectionTable.SelectedItem);
            if (lvItem != null)
            {
                // Moving focus Next from the row container lands on the first focusable element
                // inside the row.
                lvItem.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        private void RemoveRowButton_Click(object sender, RoutedEventArgs e)
        {
            // With no row selected the button does nothing.
            ConnectionParameters cp = (ConnectionParameters)dlgConnectionTable.SelectedItem;
                
            if (cp != null)
            {
                int index = dlgConnectionTable.SelectedIndex;

                // Items is in view order, so Items at SelectedIndex is the selected row; its
                // catalogue entry is removed before the row leaves the list.
                MeterCatalog.Remove((dlgConnectionTable.Items[index] as ConnectionParameters).CatalogId);
                ConnectionParamsList.Remove(cp);
                if (ConnectionParamsList.Count > 0)
                {
                    RemoveMeterButton.IsEnabled = true;
                }
                else
                {
                    RemoveMeterButton.IsEnabled = false;
                    this.newMeterDlg.ConnectButton.IsEnabled = false;
                }

                // Keeps the selection at the same position or moves it to the new last row: with
                // three rows, removing index 2 selects index 1; removing the only row gives -1,
                // which clears the selection.
                index = (index < ConnectionParamsList.Count) ? index : ConnectionParamsList.Count - 1;
                dlgConnectionTable.SelectedIndex = index;
            }

        }
        #endregion

        #region Editing data

        private void Validation_Error(object sender, ValidationErrorEventArgs e)
        {
            // Added raises the count and every other action lowers it, so Errors returns to 0 once
            // each reported error has been removed.
            if (e.Action == ValidationErrorEventAction.Added)
                this.Errors++;
            else
                this.Errors--;
        }

        /// <summary>
        /// Whenever a cell box gains focus its row becomes selected and its whole text is selected,
        /// so typing replaces the old value.
        /// </summary>
        private void SelectAllContents(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                // The row whose cell has the focus becomes the selected row, which the cell
                // handlers below write to.
                dlgConnectionTable.SelectedItem = tb.DataContext;
                if (tb.Text == HIDE_PWD || tb.Text == HIDE_NO_PWD)
                {
                    ConnectionParameters cp = (ConnectionParameters)dlgConnectionTable.SelectedValue;
                    int index = 0;
                    foreach (ConnectionParameters c in ConnectionParamsList)
                    {
                        if (cp.SerialNumber == ConnectionParamsList[index].SerialNumber)
                        {
                            break;
                        }
                        index++;
                    }  
                }
                tb.SelectAll();
            }
        }

        private void SelectivelyIgnoreMouseButton(object sender, MouseButtonEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            // The first click on an unfocused box is marked handled and only gives the box focus,
            // so the click does not place the caret; clicks inside an already focused box pass
            // through normally.
            if (textBox != null && !textBox.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                textBox.Focus();
            }
        }

        private void dlgConnectionTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            EnConnectBtnIfSelRowValid();
        }

        /// <summary>
        /// Acts only for TCP/IP and a selected row; otherwise the Connect button keeps its current
        /// state. The selected row's address is trimmed in place before it is checked.
        /// </summary>
        public void EnConnectBtnIfSelRowValid()
        {
            if (this.newMeterDlg.connectionType == ConnectionTypes.TCPIP)
            {
                if ((ConnectionParameters)dlgConnectionTable.SelectedItem != null)
                {
                    ConnectionParameters mc = (ConnectionParameters)dlgConnectionTable.SelectedItem;
                    mc.IpAddress = mc.IpAddress.Trim();  // remove spaces at beginning or end
                    if (mc != null)
                    {
                        // The && order means the address check, which may look up DNS or show a
                        // prompt, runs only once both address and port are non-empty.
                        if (!string.IsNullOrEmpty(mc.IpAddress) && !string.IsNullOrEmpty(mc.Port) && CheckForValidIpAddress(mc))
                        {
                            this.newMeterDlg.ConnectButton.IsEnabled = true;
                        }
                        else
                        {
                            this.newMeterDlg.ConnectButton.IsEnabled = false;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns whether the row's address may be used and caches that answer in the catalogue;
        /// because tbIpAddress_TextChanged clears the flag, only an address changed since its last
        /// check is looked at again.
        /// </summary>
        private bool CheckForValidIpAddress(ConnectionParameters item)
        {
            bool rtn = false;
            IPAddress ipAddress = null;
            string address = item.IpAddress;

            item.IpAddressVerified = MeterCatalog.GetProperty<bool>(item.CatalogId, "IpAddressVerified");

            if (!item.IpAddressVerified)    // to save thrash if already verified
            {

                // Check to see if entry is an IPv4 address or a DNS address that in the conditional "or" does the lookup
                // only if the address is not all digits
                ipAddress = ViewModels.MeterViewModel.DoDNSLookup(address);

                try
                {
                    // A non-null lookup result is used as is; otherwise the text is parsed as a
                    // literal address, and only the IPv4 and IPv6 families count as valid.
                    if (ipAddress != null || IPAddress.TryParse(address, out ipAddress))
                    {
                        switch (ipAddress.AddressFamily)
                        {
                            case System.Net.Sockets.AddressFamily.InterNetwork:
                            case System.Net.Sockets.AddressFamily.InterNetworkV6:
                                rtn = true;
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // After an exception rtn is still false, so the user is asked below as for any
                    // other failed address.
                    LogFile.WriteLog(String.Format("Exception while verifying Ip Address: {0}\n\nException: {1}", 
                                                                                                                  item.IpAddress, 
                                                                                                                  ex.Message));
                }

                if (!rtn)       // is not valid address
                {
                    // Answering Yes accepts the address anyway, and that answer is cached like a
                    // real pass, so the prompt does not appear again until the address text
                    // changes.
                    if (MsgBox.Show(Lang.Get("GIDS_INVALID_IPADDRESS", item.IpAddress),
                                    BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_WARNING,
                                    MessageBoxButton.YesNo, MessageBoxImage.Exclamation,
                                    MessageBoxResult.None, WindowStyle.None,
                                    MsgBox.DontShowList.ShowAlways) == MessageBoxResult.Yes)
                    {
                        rtn = true;         // check box said it is, but it might be wrong
                    }
                }
            }
            else
            {
                rtn = true;         // was already verified.
            }

            // Storing the result on both the row and the catalogue entry lets the next call take
            // the already-verified branch.
            item.IpAddressVerified = rtn;       // report back the results of all this
            MeterCatalog.SetProperty<bool>(item.CatalogId, "IpAddressVerified", rtn);

            return rtn;

        }
        #endregion

        #region event handlers for cell value changed
        private void tbPassword_LostFocus(object sender, RoutedEventArgs e)
        {
            EnConnectBtnIfSelRowValid();
            TextBox tb = sender as TextBox;

            // The row comes from the index recorded by tbPassword_GotFocus, not from the current
            // selection. Only a row that already has a non-empty password takes the box's text and
            // is masked again.
            ConnectionParameters item = (dlgConnectionTable.Items[LastSelectedIndex] as ConnectionParameters);
            if (item.Password != string.Empty)
            {
                item.Password = tb.Text;
                item.HidePassword = true;
            }

        }

        private void tbPassword_GotFocus(object sender, RoutedEventArgs e)
        {
            // Selecting the cell's row first makes SelectedIndex below the index of that row.
            dlgConnectionTable.SelectedItem = (sender as TextBox).DataContext;  // GotFocus runs before GotKeyboardFocus
            int selRowIdx = dlgConnectionTable.SelectedIndex;
            // The index is kept for tbPassword_LostFocus, and the row's password stays unmasked
            // while its box has focus.
            LastSelectedIndex = selRowIdx;
            (dlgConnectionTable.Items[LastSelectedIndex] as ConnectionParameters).HidePassword = false; // ensure password text is there
        }

        private void tbIpAddress_LostFocus(object sender, RoutedEventArgs e)
        {
            // After an address edit the cached verification has been cleared, so this call is
            // where the new address is checked and any prompt is shown.
            EnConnectBtnIfSelRowValid();

        }

        private void tbPort_LostFocus(object sender, RoutedEventArgs e)
        {
            EnConnectBtnIfSelRowValid();
            ConnectionParameters cp = (ConnectionParameters)dlgConnectionTable.SelectedItem;
            if (cp != null)
            {
                // update the name if it is autogen via IpAddress:Port and these values changed
                if (!string.IsNullOrEmpty(cp.IpAddress) && cp.MeterName.Contains(".") && cp.MeterName.Contains(":"))
                {
                    cp.MeterName = string.Format("{0}:{1}", cp.IpAddress, cp.Port);
                }
            }
        }

        private void tbName_LostFocus(object sender, RoutedEventArgs e)
        {
            ConnectionParameters cp = (ConnectionParameters)dlgConnectionTable.SelectedItem;;
            if (cp != null)
            {
                // The placeholder name set by AddMeterButton_Click is cleared when focus leaves
                // the box while it is still unchanged.
                if (cp.MeterName == BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_ENTER_NAME_FOR_METER)
                {
                    cp.MeterName = String.Empty;
                }
            }

        }
        private void tbName_TextChanged(object sender, TextChangedEventArgs e)
        {
            ConnectionParameters cp = (ConnectionParameters) dlgConnectionTable.SelectedItem;;
            // Each keystroke writes the text to the catalogue entry of the cell's own row, which
            // GetRowCatalogId finds from the box.
            MeterCatalog.SetProperty<string>(GetRowCatalogId(sender), "MeterName", (sender as TextBox).Text);
        }

        private void tbIpAddress_TextChanged(object sender, TextChangedEventArgs e)
        {
            ConnectionParameters cp = (ConnectionParameters)dlgConnectionTable.SelectedItem;;
            int catId = GetRowCatalogId(sender);
            MeterCatalog.SetProperty<string>(catId, "IpAddress", (sender as TextBox).Text);
            // Any edit clears the cached verification so that CheckForValidIpAddress examines the
            // new address.
            MeterCatalog.SetProperty<bool>(catId, "IpAddressVerified", false);
        }

        private void tbPort_TextChanged(object sender, TextChangedEventArgs e)
        {
            ConnectionParameters cp = (ConnectionParameters)dlgConnectionTable.SelectedItem;;
            int port;
            // Text that does not parse as an integer, such as an empty box, leaves the catalogue's
            // previous port unchanged.
            if (int.TryParse((sender as TextBox).Text, out port))
            {
                MeterCatalog.SetProperty<int>(GetRowCatalogId(sender), "Port", port);
            }
        }

        private void tbPassword_TextChanged(object sender, TextChangedEventArgs e)
        {
            if ((sender as TextBox).Text != HIDE_PWD)       // hidden, don't corrupt it
            {
                ConnectionParameters cp = (ConnectionParameters)dlgConnectionTable.SelectedItem;;
                MeterCatalog.SetProperty<string>(GetRowCatalogId(sender), "Password", (sender as TextBox).Text);
            }
        }

        /// <summary>
        /// The catalogue id of the row a cell belongs to, which need not be the selected row.
        /// </summary>
        private int GetRowCatalogId(object cell)
        {
            return ((cell as TextBox).DataContext as ConnectionParameters).CatalogId;
        }
        #endregion
        #region Search filtering

        private void ClearFilter_Click(object sender, RoutedEventArgs e)
        {
            ICollectionView dataView = CollectionViewSource.GetDefaultView(dlgConnectionTable.ItemsSource);

            // Setting FilterString already refreshes the view; the predicate is then installed,
            // since none may be set yet, and the view is refreshed again.
            this.FilterString = string.Empty;
            this.SearchText.Text = string.Empty;
            dataView.Filter = new Predicate<object>(MeterFilter);
            dataView.Refresh();
        }

        bool MeterFilter(object item)
        {
            ConnectionParameters mi = item as ConnectionParameters;

            // An empty filter string matches every row because Contains("") is true; both sides
            // are lowered, so "ABC" finds "abc123".
            return (mi.MeterName.ToLower().Contains(this.FilterString.ToLower()) ||          // report every row containing the filter string
                    mi.SerialNumber.ToLower().Contains(this.FilterString.ToLower()) ||
                    mi.IpAddress.ToLower().Contains(this.FilterString.ToLower()) ||
                    mi.Port.ToLower().Contains(this.FilterString.ToLower()));

        }

        private string _filterString;
        private string FilterString
        {
            get { return (_filterString); }
            set
            {
                _filterString = value;
                // Every assignment refreshes the default view, so an installed filter is applied
                // again straight away.
                CollectionViewSource.GetDefaultView(dlgConnectionTable.ItemsSource).Refresh();
            }
        }

        private void SearchText_Changed(object sender, RoutedEventArgs e)
        {
            ICollectionView dataView = CollectionViewSource.GetDefaultView(dlgConnectionTable.ItemsSource);
            this.FilterString = this.SearchText.Text;
            dataView.Filter = new Predicate<object>(MeterFilter);
            dataView.Refresh();

            // The selected row may now be hidden, so the selection is dropped and Connect stays
            // disabled until a row is chosen again.
            dlgConnectionTable.UnselectAll();       // need to rerun these after doing a filter
            this.newMeterDlg.ConnectButton.IsEnabled = false;

        }
        #endregion
        #endregion
    }
}
