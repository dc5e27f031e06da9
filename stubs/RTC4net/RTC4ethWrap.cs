// Stand-in for the maker's wrapper library RTC4net.dll and the RTC4eth cards behind it.
// It simulates a few cards in memory and sends nothing over the network; the real RTC4net.dll
// takes its place in the project reference of src/RTC4ethConfig.csproj.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace RTC4ethImport
{
    /// <summary>
    /// An IP address is a UInt32 with the first octet in the lowest byte, and a MAC address an
    /// Int64 with the first byte in the lowest byte.
    /// </summary>
    public static class RTC4ethWrap
    {
        const UInt32 NoSuchCard = 1;
        const UInt32 NoCardSelected = 2;

        private class Card
        {
            public UInt32 ip;
            public Int64 mac;
            public UInt32 serial;
            public UInt32 mcu_fw_version;
            public UInt32 static_ip, static_netmask, static_gateway;
            public bool connected;
            public UInt32 master_ip;
            // ip given to the last search that found this card, 0 for all subnets
            public UInt32 found_by_ip;
        }

        // The simulated cards, all on the subnet 192.168.10.0 / 255.255.255.0.
        private static readonly Card[] cards =
        {
            new Card { ip = 0x150aa8c0, mac = 0x3c2b1a050e00, serial = 4001, mcu_fw_version = 0x01020003,
                static_ip = 0x150aa8c0, static_netmask = 0x00ffffff, static_gateway = 0x010aa8c0 },
            new Card { ip = 0x160aa8c0, mac = 0x4d3c2b1a5e10, serial = 4002, mcu_fw_version = 0x01020003,
                static_ip = 0x160aa8c0, static_netmask = 0x00ffffff, static_gateway = 0x010aa8c0 },
            new Card { ip = 0x170aa8c0, mac = 0x5e4d3c2b6f20, serial = 4003, mcu_fw_version = 0x01010000,
                static_ip = 0x170aa8c0, static_netmask = 0x00ffffff, static_gateway = 0x010aa8c0 },
        };

        // what a card number that stands for no card reads as
        private static readonly Card NoCard = new Card();
        private static List<Card> found = new List<Card>();
        private static Dictionary<UInt16, Card> assigned = new Dictionary<UInt16, Card>();
        private static Card selected;
        private static List<UInt32[]> nic_ips = new List<UInt32[]>();

        /// <summary>
        /// Version 1.0.0.0, one byte a field, top byte first
        /// </summary>
        public static UInt32 get_net_dll_version()
        {
            return 0x01000000;
        }

        /// <summary>
        /// Version as one decimal number
        /// </summary>
        public static UInt32 get_dll_version()
        {
            return 1;
        }

        public static void set_timeout(UInt32 timeout)
        {
            // No card replies over the network here, so there is nothing to wait for.
        }

        public static void get_nic_ip_count(out UInt16 count)
        {
            nic_ips = read_nic_ips();
            count = (UInt16)nic_ips.Count;
        }

        public static void get_nic_ip(UInt16 index, out UInt32 ip, out UInt32 netmask)
        {
            ip = nic_ips[index][0];
            netmask = nic_ips[index][1];
        }

        public static UInt32 convert_string_to_ip(string text)
        {
            string[] parts = text.Split('.');
            if (parts.Length != 4)
                return 0xffffffff;

            UInt32 ip = 0;
            for (int i = 0; i < 4; i++)
            {
                byte octet;
                if (!byte.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out octet))
                    return 0xffffffff;
                ip |= (UInt32)octet << (8 * i);
            }
            return ip;
        }

        /// <summary>
        /// Finds the cards in ip's subnet under netmask; ip 0 finds the cards on all subnets
        /// </summary>
        public static void rtc_search_cards(out UInt16 count, UInt32 ip, UInt32 netmask)
        {
            found = cards.Where(card => ip == 0 || (card.ip & netmask) == (ip & netmask)).ToList();
            foreach (Card card in found)
                card.found_by_ip = ip;
            count = (UInt16)found.Count;
        }

        /// <summary>
        /// Card number card_no stands for the found_no-th card of the last search, counted from 1
        /// </summary>
        public static void assign_rtc(UInt16 card_no, UInt16 found_no)
        {
            if (found_no >= 1 && found_no <= found.Count)
                assigned[card_no] = found[found_no - 1];
        }

        public static void remove_rtc(UInt16 card_no)
        {
            assigned.Remove(card_no);
        }

        public static UInt32 get_ip_address(UInt16 card_no)
        {
            return card_of(card_no).ip;
        }

        public static Int64 get_mac_address(UInt16 card_no)
        {
            return card_of(card_no).mac;
        }

        public static UInt32 get_serial(UInt16 card_no)
        {
            return card_of(card_no).serial;
        }

        public static UInt32 get_mcu_fw_version(UInt16 card_no)
        {
            return card_of(card_no).mcu_fw_version;
        }

        public static UInt32 get_master_ip_address(UInt16 card_no)
        {
            return card_of(card_no).master_ip;
        }

        public static UInt32 get_connection_status(UInt16 card_no)
        {
            return (UInt32)(card_of(card_no).connected ? 1 : 0);
        }

        /// <summary>
        /// Connects this PC to the card and makes it the card the static IP calls work on
        /// </summary>
        public static UInt32 select_rtc(UInt16 card_no)
        {
            Card card = card_of(card_no);
            if (card == NoCard)
                return NoSuchCard;

            UInt32 master_ip = card.found_by_ip;
            if (master_ip == 0)
                master_ip = read_nic_ips().Select(nic_ip => nic_ip[0]).FirstOrDefault();

            card.connected = true;
            card.master_ip = master_ip;
            selected = card;
            return 0;
        }

        public static UInt32 release_rtc(UInt16 card_no)
        {
            Card card = card_of(card_no);
            if (card == NoCard)
                return NoSuchCard;

            card.connected = false;
            card.master_ip = 0;
            if (selected == card)
                selected = null;
            return 0;
        }

        public static UInt32 get_static_ip(out UInt32 ip, out UInt32 netmask, out UInt32 gateway)
        {
            ip = netmask = gateway = 0;
            if (selected == null)
                return NoCardSelected;

            ip = selected.static_ip;
            netmask = selected.static_netmask;
            gateway = selected.static_gateway;
            return 0;
        }

        /// <summary>
        /// Stores the settings in the selected card; its own IP changes only when it reboots
        /// </summary>
        public static UInt32 set_static_ip(UInt32 ip, UInt32 netmask, UInt32 gateway)
        {
            if (selected == null)
                return NoCardSelected;

            selected.static_ip = ip;
            selected.static_netmask = netmask;
            selected.static_gateway = gateway;
            return 0;
        }

        private static Card card_of(UInt16 card_no)
        {
            Card card;
            return assigned.TryGetValue(card_no, out card) ? card : NoCard;
        }

        /// <summary>
        /// This PC's own IPv4 addresses, each as { ip, netmask }
        /// </summary>
        private static List<UInt32[]> read_nic_ips()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
                .Where(address => address.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(address => new UInt32[] { to_uint(address.Address), to_uint(address.IPv4Mask) })
                .ToList();
        }

        private static UInt32 to_uint(IPAddress address)
        {
            byte[] bytes = address.GetAddressBytes();
            return (UInt32)(bytes[0] | bytes[1] << 8 | bytes[2] << 16 | bytes[3] << 24);
        }
    }
}
