/*
 * Main window of a configuration tool for RTC4eth cards; every card operation goes through
 * RTC4ethWrap. It lists the local network interface addresses, searches the chosen subnet (or all
 * subnets) for cards, and numbers the cards it finds 1 to count in cmboxInfoOfCard. The Search
 * button and the continuous-search checkbox start tmrSearch, and each tick runs SearchRtc to
 * refill the card list. A change of the selected card calls ShowInfo and updateGui. The Select,
 * Release and static IP handlers act on the card number parsed from the selected item's text, and
 * button states are recomputed from get_connection_status.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

using RTC4ethImport;

namespace RTC4ethConfig
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Four version bytes with the major one in the top byte, so 0x02010000 shows in the title
        /// as 2.1.0.0.
        /// </summary>
        const uint Version = 0x02010000;
        /// <summary>
        /// The constructor replaces this instance with the one that has the Tick handler attached.
        /// </summary>
        DispatcherTimer tmrSearch = new DispatcherTimer();

        public MainWindow()
        {
            // Must run first, because the label and combo box fields used below are created by it.
            InitializeComponent();

            // setup window title and labels
            Title = string.Format("SOLSALIX RTC4eth Configuration Tool {0:d}.{1:d}.{2:d}.{3:d}",
                (Version >> 24) & 0xff,
                (Version >> 16) & 0xff,
                (Version >>  8) & 0xff,
                (Version >>  0) & 0xff);
            // Every card label reads "n/a" until a card is shown, the same text ClearInfo puts
            // back.
            lblRtcIp.Content = "n/a";
            lblRtcSerial.Content = "n/a";
            lblRtcMac.Content = "n/a";
            lblRtcIsConnected.Content = "n/a";
            lblRtcMasterIp.Content = "n/a";
            lblRtcMcuFW.Content = "n/a";

            // display version of RTC4net dll
            uint version = RTC4ethWrap.get_net_dll_version();
            // Split the same way as Version, with the top byte first.
            lblRTC4netDllVersion.Content = string.Format("{0:d}.{1:d}.{2:d}.{3:d}", 
                (version >> 24) & 0xff, 
                (version >> 16) & 0xff,
                (version >>  8) & 0xff, 
                (version >>  0) & 0xff);

            // display version of RTC4eth dll
            version = RTC4ethWrap.get_dll_version();
            // This DLL version is shown as a single decimal number, not split into bytes.
            lblRTC4ethDllVersion.Content = string.Format("{0:d}", version);

            // Refresh list of NIC IPs on which rtc4eth cards may appear
            RefreshNicIps();

            // Setup reply timeout in mS
            RTC4ethWrap.set_timeout(500);

            // The 1000 ms set below is not used by a search, because both code paths that start
            // the timer first set 10 ms.
            tmrSearch = new DispatcherTimer();
            tmrSearch.Tick += new EventHandler(tmrSearch_Tick);
            tmrSearch.Interval = TimeSpan.FromMilliseconds(1000);
            // Stays off until the Search button or the continuous checkbox starts it.
            tmrSearch.IsEnabled = false;
            tboxCustomSubnet.IsEnabled = false;
        }

        private string convert_ip_to_string(UInt32 ip)
        {
            string ip_string = "";

            ip_string += (ip & 0xff).ToString();
            ip_string += ".";
            ip_string += ((ip & 0xff00) >> 8).ToString();
            ip_string += ".";
            ip_string += ((ip & 0xff0000) >> 16).ToString();
            ip_string += ".";
            ip_string += ((ip & 0xff000000) >> 24).ToString();

            return ip_string;
        }

        /// <summary>
        /// Only the low six bytes are printed, lowest byte first, each as two hex digits, so a
        /// byte of 0x05 shows as "05".
        /// </summary>
        private string convert_mac_to_string(Int64 mac)
        {
            string mac_string;
            // Cast to unsigned so the shifts move in zeros. The top two bytes are never printed;
            // for example, 0x060504030201 gives "01:02:03:04:05:06".
            UInt64 tmp = (UInt64)mac;

            mac_string = "";
            for (int i = 1; i <= 6; i++)
            {
                mac_string += (tmp & 0xff).ToString("x2");
                tmp >>= 8;

                // A separator follows every byte except the sixth.
                if (i < 6)
                    mac_string += ":";
            }
            return mac_string;
        }

        /// <summary>
        /// Refresh button states and form items
        /// </summary>
        private void updateGui()
        {
            // updateConfigureForm sets btnReleaseRtc again, so its value wins over the one set
            // first.
            updateReleaseButtonState();
            updateConfigureForm();
        }

        /// <summary>
        /// Update RTC4eth connection status
        /// </summary>
        private void updateReleaseButtonState()
        {
            // With no card listed there is nothing to parse, and the Release button keeps its
            // state.
            if (cmboxInfoOfCard.Items.Count < 1) return;

            // The item text is the card number, which equals the 1-based position because
            // SearchRtc adds "1" to "count".
            UInt16 CardNo = UInt16.Parse(cmboxInfoOfCard.SelectedItem.ToString(), System.Globalization.NumberStyles.Integer);
            btnReleaseRtc.IsEnabled = (RTC4ethWrap.get_connection_status(CardNo) == 1);
        }

        private void updateConfigureForm()
        {
            // The static IP controls and the Release button are enabled only while the selected
            // card reports connection status 1, and are locked when no card is listed.
            btnSetStaticIp.IsEnabled = btnReleaseRtc.IsEnabled = cmboxInfoOfCard.Items.Count > 0 &&
                RTC4ethWrap.get_connection_status(UInt16.Parse(cmboxInfoOfCard.SelectedItem.ToString(), System.Globalization.NumberStyles.Integer)) == 1;
            // The read button and the three text boxes follow the Set button's state.
            btnGetStaticIp.IsEnabled = btnSetStaticIp.IsEnabled;
            tboxStaticGw.IsEnabled = btnSetStaticIp.IsEnabled;
            tboxStaticNm.IsEnabled = btnSetStaticIp.IsEnabled;
            tboxStaticIp.IsEnabled = btnSetStaticIp.IsEnabled;
        }

        // NIC IPs
        private void RefreshNicIps()
        {
          // default_index stays 0 if no entry has both a nonzero address and a nonzero netmask.
          UInt16 count, default_index = 0;

          RTC4ethWrap.get_nic_ip_count(out count);
          cmboxNicIps.Items.Clear();

          UInt32 ip, netmask;
          string ip_string, netmask_string;
          // The last entry with a nonzero address and netmask becomes the default. If entry 0 has
          // address 0 and entries 1 and 2 are valid, index 2 is selected.
          for (UInt16 i = 0; i < count; i++)
          {
              RTC4ethWrap.get_nic_ip(i, out ip, out netmask);
              ip_string = convert_ip_to_string(ip);
              netmask_string = convert_ip_to_string(netmask);

              if (ip != 0 && netmask != 0)
                  default_index = i;

              cmboxNicIps.Items.Add(ip_string + " / " + netmask_string);
          }

          cmboxNicIps.SelectedIndex = default_index;
          // Added after the selection is made, so it is always the last item. SearchRtc,
          // cmboxNicIps_SelectionChanged and the continuous Unchecked handler treat the last index
          // as the custom entry.
          cmboxNicIps.Items.Add("custom subnet");
          tboxCustomSubnet.IsEnabled = false;
          // Prefills the custom box with the selected entry's "ip / netmask" text, which is the
          // format SearchRtc splits on '/'. With no NIC entry nothing is selected, and the box is
          // left empty.
          tboxCustomSubnet.Text = System.Convert.ToString(cmboxNicIps.SelectedValue);
        }

        private void btnRefreshNicIp_Click(object sender, RoutedEventArgs e)
        {
            RefreshNicIps();
        }

        private void tboxSubnetIp_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void tboxSubnetIp_TextChanged_1(object sender, TextChangedEventArgs e)
        {
        }

        private void tboxSubnetIp_TextInput(object sender, TextCompositionEventArgs e)
        {
        }

        /// <summary>
        /// A 10 ms interval makes the first search run almost at once. The tick then sets 500 ms
        /// and stops unless continuous search is checked.
        /// </summary>
        private void btnSearchRtc_Click(object sender, RoutedEventArgs e)
        {
            tmrSearch.Interval = TimeSpan.FromMilliseconds(10);
            tmrSearch.Start();
        }

        /// <summary>
        /// search on currently selected subnet for rtc4eth cards
        /// </summary>
        /// <returns></returns>
        private int SearchRtc()
        {
            UInt16 count;
            UInt32 mask = 0;
            UInt32 ip = 0;

            // read currently selected ip and netmask
            try
            {
                // Every index before the last is a NIC entry in "ip / netmask" form. A malformed
                // text, such as custom input with no '/', throws inside the try. The catch leaves
                // ip or mask at 0, which the check below rejects.
                if (cmboxNicIps.SelectedIndex < cmboxNicIps.Items.Count - 1)
                {
                    ip = RTC4ethWrap.convert_string_to_ip(cmboxNicIps.SelectedItem.ToString().Split('/')[0].Trim());
                    mask = RTC4ethWrap.convert_string_to_ip(cmboxNicIps.SelectedItem.ToString().Split('/')[1].Trim());
                }
                else
                {
                    ip = RTC4ethWrap.convert_string_to_ip(tboxCustomSubnet.Text.Split('/')[0].Trim());
                    mask = RTC4ethWrap.convert_string_to_ip(tboxCustomSubnet.Text.Split('/')[1].Trim());
                }
            }
            catch
            {
                
            }
            
            // Check if ip address and netmask is valid
            if (ip == 0 || ip == 0xffffffff || mask == 0 || mask == 0xffffffff)
            {
                // The timer would keep ticking while the modal box is open.
                tmrSearch.Stop();
                MessageBox.Show("Invalid IP address / netmask entered.\r\n", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return 1;
            }

            // This is set only after validation, so a search of all subnets still needs a valid
            // selection or custom entry.
            if (chkboxSearchAllSubnets.IsChecked == true)
                ip = 0;

            // find all card on the subnet
            RTC4ethWrap.rtc_search_cards(out count, ip, mask);

            // Items.Clear below sets SelectedIndex to -1 and fires SelectionChanged. That leads to
            // ShowInfo(0), which does nothing, and to updateGui, which locks Release and the static
            // IP controls on an empty list.
            ClearInfo();

            // Saved before Clear, which resets SelectedIndex to -1.
            int LastSelectedIndex = cmboxInfoOfCard.SelectedIndex;
            cmboxInfoOfCard.Items.Clear();

            // Cards are numbered from 1. Each number is first freed with remove_rtc and then
            // passed to assign_rtc along with the same index.
            for (UInt16 i = 1; i <= count; i++)
            {
                RTC4ethWrap.remove_rtc(i);
                RTC4ethWrap.assign_rtc(i, i);
                cmboxInfoOfCard.Items.Add(System.Convert.ToString(i));
            }

            // The card list is locked when the search finds nothing.
            cmboxInfoOfCard.IsEnabled = (count != 0);

            // The previous position is kept if it still exists. Otherwise the first card is
            // selected; for example, a previous index of 2 with only 2 cards found gives 0.
            if (LastSelectedIndex != -1 && 
                LastSelectedIndex <= cmboxInfoOfCard.Items.Count - 1)
                cmboxInfoOfCard.SelectedIndex = LastSelectedIndex;
            else
                cmboxInfoOfCard.SelectedIndex = 0;

            // 0 means success, and 1 means the address or netmask was rejected above.
            return 0;
        }

        /// <summary>
        /// Search all subnets
        /// </summary>
        private void chkboxSearchAllSubnets_Checked(object sender, RoutedEventArgs e)
        {
            // The list is rebuilt and then locked. The selection is still validated by SearchRtc
            // even though the search address becomes 0.
            RefreshNicIps();
            cmboxNicIps.IsEnabled = false;
            btnRefreshNicIps.IsEnabled = false;
        }

        /// <summary>
        /// Search only current selected subnet
        /// </summary>
        private void chkboxSearchAllSubnets_Unchecked(object sender, RoutedEventArgs e)
        {
            cmboxNicIps.IsEnabled = true;
            btnRefreshNicIps.IsEnabled = true;
        }
        /// <summary>
        /// Search rtc4eth cards
        /// </summary>
        private void tmrSearch_Tick(object sender, EventArgs e)
        {
            // Every later repeat of a continuous search waits 500 ms.
            tmrSearch.Interval = TimeSpan.FromMilliseconds(500);

            // A single search stops after this one tick.
            if (chkboxContinousSearch.IsChecked == false)
                tmrSearch.Stop();

            // This reflects the list from the previous search. SearchRtc refills the list, and the
            // SelectionChanged handler sets the button again.
            btnSelectRtc.IsEnabled = (cmboxInfoOfCard.Items.Count > 0);

            // A return of 1 means an invalid IP or netmask; SearchRtc has stopped the repeats.
            // Unchecking unlocks the inputs through the Unchecked handler.
            if (SearchRtc() != 0)
                chkboxContinousSearch.IsChecked = false;
            
        }

        /// <summary>
        /// The search inputs are locked while repeats run, and the first search starts after 10 ms.
        /// </summary>
        private void chkboxContinousSearch_Checked(object sender, RoutedEventArgs e)
        {
            cmboxNicIps.IsEnabled = false;
            btnRefreshNicIps.IsEnabled = false;
            tboxCustomSubnet.IsEnabled = false;
            btnSearchRtc.IsEnabled = false;
            chkboxSearchAllSubnets.IsEnabled = false;
            tmrSearch.Interval = TimeSpan.FromMilliseconds(10);
            tmrSearch.Start();
        }

        private void chkboxContinousSearch_Unchecked(object sender, RoutedEventArgs e)
        {
            // The all-subnets search keeps the subnet list locked.
            cmboxNicIps.IsEnabled = (chkboxSearchAllSubnets.IsChecked != true);
            btnRefreshNicIps.IsEnabled = cmboxNicIps.IsEnabled;
            // The custom box is unlocked again only if the custom entry is still the one selected.
            if (cmboxNicIps.SelectedIndex == cmboxNicIps.Items.Count - 1)
                tboxCustomSubnet.IsEnabled = true;

            btnSearchRtc.IsEnabled = true;
            chkboxSearchAllSubnets.IsEnabled = true;
            tmrSearch.Stop();
        }

        private void cmboxInfoOfCard_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A SelectedIndex of -1 after Clear gives card 0, which ShowInfo skips. Index 0 gives
            // card 1, matching the list text.
            ShowInfo((UInt16)(1 + cmboxInfoOfCard.SelectedIndex));
            btnSelectRtc.IsEnabled = (cmboxInfoOfCard.Items.Count > 0);
            updateGui();
        }

        private void ShowInfo(UInt16 CardNo)
        {
            // Card 0 stands for no selection, so the labels keep their current text.
            if (CardNo != 0)
            {
                // read in card properties
                UInt32 ip;
                Int64 mac;
                UInt32 version;
                string ip_string;

                ip = RTC4ethWrap.get_ip_address(CardNo);
                ip_string = convert_ip_to_string(ip);
                lblRtcIp.Content = ip_string;

                mac = RTC4ethWrap.get_mac_address(CardNo);
                lblRtcMac.Content = convert_mac_to_string(mac);

                lblRtcSerial.Content = System.Convert.ToString(RTC4ethWrap.get_serial(CardNo));
                lblRtcIsConnected.Content = (RTC4ethWrap.get_connection_status(CardNo) == 1 ? "yes" : "no");

                version = RTC4ethWrap.get_mcu_fw_version(CardNo);
                // The firmware version is printed with the top byte first, each byte in decimal.
                lblRtcMcuFW.Content = string.Format("{0:s}.{1:s}.{2:s}.{3:s}",
                    System.Convert.ToString((version >> 24) & 0xff), 
                    System.Convert.ToString((version >> 16) & 0xff), 
                    System.Convert.ToString((version >>  8) & 0xff), 
                    System.Convert.ToString((version >>  0) & 0xff));

                ip = RTC4ethWrap.get_master_ip_address(CardNo);
                ip_string = convert_ip_to_string(ip);
                lblRtcMasterIp.Content = ip_string;
            }
        }

        /// <summary>
        /// Called before the card list is cleared, so labels from an old search are not left on
        /// screen.
        /// </summary>
        private void ClearInfo()
        {
            lblRtcIp.Content = "n/a";
            lblRtcMac.Content = "n/a";
            lblRtcSerial.Content = "n/a";
            lblRtcIsConnected.Content = "n/a";
            lblRtcMcuFW.Content = "n/a";
            lblRtcMasterIp.Content = "n/a";
        }

        private void btnSelectRtc_Click(object sender, RoutedEventArgs e)
        {
            // SearchRtc numbers cards from 1, so the 0 check below only guards against other list
            // contents.
            UInt16 CardNo = UInt16.Parse(cmboxInfoOfCard.SelectedItem.ToString(), System.Globalization.NumberStyles.Integer);
            if (CardNo == 0)
            {
                MessageBox.Show("Invalid card selection.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // A result of 0 is success. updateGui then unlocks Release and the static IP controls
            // if the card reports connection status 1.
            UInt32 result = RTC4ethWrap.select_rtc(CardNo);
            if (result == 0)
            {
                updateGui();

                // update fields
                UInt32 ip = RTC4ethWrap.get_master_ip_address(CardNo);
                lblRtcMasterIp.Content = convert_ip_to_string(ip);
                lblRtcIsConnected.Content = (RTC4ethWrap.get_connection_status(CardNo) == 1 ? "yes" : "no");
            }
            else
            {
                // The code is shown as four hex digits; for example, 26 appears as 0x001a.
                MessageBox.Show(string.Format("Failed to select RTC4eth.\r\nError code = 0x{0:x4} ", result), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            
        }

        private void btnGetStaticIp_Click(object sender, RoutedEventArgs e)
        {
            UInt32 result, static_ip, static_netmask, static_gateway;

            // No card number is passed here. The three values are converted whatever the result
            // is, but they are written to the boxes only on success.
            result = RTC4ethWrap.get_static_ip(out static_ip, out static_netmask, out static_gateway);

            string ip_string, netmask_string, gateway_string;

            ip_string =  convert_ip_to_string(static_ip);
            netmask_string = convert_ip_to_string(static_netmask);
            gateway_string = convert_ip_to_string(static_gateway);

            if (result == 0)
            {
                tboxStaticIp.Text = ip_string;
                tboxStaticNm.Text = netmask_string;
                tboxStaticGw.Text = gateway_string;
            }
            else
            {
                MessageBox.Show(string.Format("Failed to read out static ip settings.\r\nError code = 0x{0:x4} ", result), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        private void btnSetStaticIp_Click(object sender, RoutedEventArgs e)
        {
            SetStaticIp();
        }

        /// <summary>
        /// Configure rtc4eth card for static ip
        /// </summary>
        /// <returns></returns>
        private int SetStaticIp()
        {
            // The fields are checked in order, and the first value that converts to 0xffffffff
            // stops with a message before anything is sent.
            UInt32 new_ip = RTC4ethWrap.convert_string_to_ip(tboxStaticIp.Text);
            if (new_ip == 0xffffffff)
            {
                MessageBox.Show("Invalid IP address entered.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return 1;
            }
            UInt32 new_netmask = RTC4ethWrap.convert_string_to_ip(tboxStaticNm.Text);
            if (new_netmask == 0xffffffff)
            {
                MessageBox.Show("Invalid netmask entered.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return 2;
            }
            UInt32 new_gateway = RTC4ethWrap.convert_string_to_ip(tboxStaticGw.Text);
            if (new_gateway == 0xffffffff)
            {
                MessageBox.Show("Invalid gateway address entered.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return 2;
            }

            UInt32 result;
            // The stored settings take effect only after the card reboots, as the success message
            // tells the user.
            result = RTC4ethWrap.set_static_ip(new_ip, new_netmask, new_gateway);
            if (result == 0)
            {
                MessageBox.Show(string.Format("Static IP settings stored successfully.\r\nReboot RTC4eth to assign new IP address.", result), 
                    "Notice", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show(string.Format("Failed to set static IP settings.\r\nError code = 0x{0:x4} ", result), 
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // 0 is returned whether set_static_ip succeeded or failed; only rejected input returns
            // nonzero.
            return 0;
        }

        /// <summary>
        /// Copy MAC address to clipboard if right mouse button is clicked
        /// </summary>
        private void lblRtcMac_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The label's text is copied, so "n/a" is copied when no card is shown.
            Clipboard.SetText(System.Convert.ToString(lblRtcMac.Content));
        }

        private void cmboxNicIps_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the last entry, "custom subnet", allows typing a subnet.
            if (cmboxNicIps.SelectedIndex == cmboxNicIps.Items.Count - 1)
                tboxCustomSubnet.IsEnabled = true;
            else
                tboxCustomSubnet.IsEnabled = false;
        }

        private void cmboxNicIps_TextInput(object sender, TextCompositionEventArgs e)
        {
        }

        private void cmboxNicIps_KeyDown(object sender, KeyEventArgs e)
        {
        }

        private void cmboxNicIps_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            
        }

        private void btnReleaseRtc_Click(object sender, RoutedEventArgs e)
        {
            // The card number is parsed from the list text, as in btnSelectRtc_Click.
            UInt16 CardNo = UInt16.Parse(cmboxInfoOfCard.SelectedItem.ToString(), System.Globalization.NumberStyles.Integer);
            if (CardNo == 0)
            {
                MessageBox.Show("Invalid card selection.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            UInt32 error;
            error = RTC4ethWrap.release_rtc(CardNo);

            // On success the static IP controls and Release are locked directly, and the master IP
            // and connection labels are read again. A nonzero result changes nothing on screen.
            if (error == 0)
            {
                tboxStaticIp.IsEnabled = false;
                tboxStaticNm.IsEnabled = false;
                tboxStaticGw.IsEnabled = false;
                btnGetStaticIp.IsEnabled = false;
                btnSetStaticIp.IsEnabled = false;
                btnReleaseRtc.IsEnabled = false;

                // update fields
                UInt32 ip = RTC4ethWrap.get_master_ip_address(CardNo);
                lblRtcMasterIp.Content = convert_ip_to_string(ip);
                lblRtcIsConnected.Content = (RTC4ethWrap.get_connection_status(CardNo) == 1 ? "yes" : "no");
                
            }
            
        }
    }
}
