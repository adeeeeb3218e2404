/*
 * Describes one meter known to the application: model, serial number, network address and port,
 * USB id, password, which connection types it offers and its connection state. Every constructor
 * except the copy constructor takes a fresh ID from MeterCatalog.GetId, while the copy keeps the
 * source's ID. IsSameMeter recognises the same device by model plus either serial number or
 * address and port. IsIdenticalTo, which Equals uses, compares most stored fields one by one,
 * including ID.
 */
using System;
using System.Security.Cryptography;

using BrireTo.SelmeVex.LDCommon.Legacy;

namespace BrireTo.SelmeVex.G4.Core
{
    public class MeterUniqueId : IEquatable<MeterUniqueId>
    {
        /// <summary>
        /// A flags enum, so values combine bitwise. For example, USB | TCPIP = 0x03 marks a meter
        /// reachable both ways; IsAvailConnection tests such combinations.
        /// </summary>
        [Flags]
        public enum AvailConnTypes { USB = 0x01, TCPIP = 0x02};
        public enum ConnectionStates { TcpConnected, UsbConnected, SerialConnected, AnalogConnected, TcpVisible, UsbVisible, Known, Unknown, TcpUpgrading, UsbUpgrading };

        public int ID { get; set; }
        public string MeterName { get; set; }
        public MeterType Model { get; set; }
        public string SerialNumber { get; set; }
        public string IpAddress { get; set; }
        public int Port { get; set; }
        public string Password { get; set; }
        public int UsbId { get; set; }

        public AvailConnTypes AvailConnections { get; set; }
        public ConnectionStates ConnectionState { get; set; }
        public bool Favored { get; set; }
        public string LastConnected { get; set; } // date time string

        public bool IpAddressVerified { get; set; }

        public MeterUniqueId()
        {
            // A new ID is drawn on each construction, so two separately built records for the same
            // device differ in ID and are unequal under Equals, though IsSameMeter can still match
            // them.
            ID = MeterCatalog.GetId();
            MeterName = string.Empty;
            Model = 0;
            SerialNumber = string.Empty;
            IpAddress = string.Empty;
            Port = 0;
            Password = string.Empty;
            LastConnected = string.Empty;
            AvailConnections = 0;
            // New records start in the Known state with no available connection types
            // (AvailConnections is 0).
            ConnectionState = ConnectionStates.Known;
            Favored = false;

            IpAddressVerified = false;
        }
        public MeterUniqueId(MeterType type, string serNum, string ipAddress, int port)
        {
            ID = MeterCatalog.GetId();
            MeterName = string.Empty;
            Model = type;
            SerialNumber = serNum;
            IpAddress = ipAddress;
            Port = port;
            Password = string.Empty;
            LastConnected = string.Empty;
            AvailConnections = 0;
            ConnectionState = ConnectionStates.Known;
            Favored = false;

            IpAddressVerified = false;
        }
        public MeterUniqueId(string meterName, MeterType type, string serNum, string ipAddress, int port, string password, AvailConnTypes availConns, ConnectionStates connState, bool favored)
        {
            ID = MeterCatalog.GetId();
            MeterName = meterName;  // not ipaddress
            Model = type;
            SerialNumber = serNum;
            IpAddress = ipAddress;
            Port = port;
            Password = password;
            LastConnected = string.Empty;
            // AvailConnections is still 0 here, so OR-ing in availConns gives the same result as
            // assigning it.
            AvailConnections |= availConns;
            ConnectionState = connState;
            Favored = favored;

            IpAddressVerified = false;
        }
        public MeterUniqueId(MeterUniqueId meter)
        {
            // The ID and the other listed fields are copied, so the copy passes IsIdenticalTo
            // against its source. IpAddressVerified is not carried over and restarts as false.
            ID = meter.ID;
            MeterName = meter.MeterName;
            Model = meter.Model;
            SerialNumber = meter.SerialNumber;
            IpAddress = meter.IpAddress; 
            Port = meter.Port;
            Password = meter.Password;
            LastConnected = meter.LastConnected;
            AvailConnections = meter.AvailConnections;
            ConnectionState = meter.ConnectionState;
            Favored = meter.Favored;

            IpAddressVerified = false;
        }
        public bool IsSameMeter(MeterUniqueId other)
        {
            bool sameMeter = false;

            // A meter whose IP address changed is still matched if the model and serial number
            // agree. Two empty serial numbers also count as equal, because string.Empty ==
            // string.Empty.
            if (Model == other.Model)
            {
                if ((SerialNumber == other.SerialNumber) ||
                    (IpAddress == other.IpAddress && Port == other.Port))
                {
                    sameMeter = true;
                }
            }
            return sameMeter;
        }
        public bool IsIdenticalTo(MeterUniqueId other)
        {
            // same starts true and each line can only clear it, so all ten listed fields must
            // match. ConnectionState, UsbId and IpAddressVerified are not compared.
            bool same = true;

            same = ID == other.ID ? same : false;
            same = MeterName == other.MeterName ? same : false;
            same = Model == other.Model ? same : false;
            same = SerialNumber == other.SerialNumber ? same : false;
            same = IpAddress == other.IpAddress ? same : false;
            same = Port == other.Port ? same : false;
            same = Password == other.Password ? same : false;
            same = LastConnected == other.LastConnected ? same : false;
            same = AvailConnections == other.AvailConnections ? same : false;
            same = Favored == other.Favored ? same : false;

            return same;
        }
        public bool Equals(MeterUniqueId other)
        {
            // List.Contains, IndexOf and similar IEquatable-based lookups therefore match a meter
            // only when its ID and every compared field agree.
            return IsIdenticalTo (other);
        }

        public bool IsAvailConnection(AvailConnTypes connType)
        {
            // Returns true only when every bit of connType is set. For example, with
            // AvailConnections = USB, IsAvailConnection(USB | TCPIP) is false. Passing 0 always
            // returns true.
            return (AvailConnections & connType) == connType;
        }
    }
}
