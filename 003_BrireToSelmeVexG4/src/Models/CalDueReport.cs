/*
 * Data model for a calibration-due report: a report holds customers, each customer holds its
 * locations, and each location holds a contact and its audiometers. The FromJSON factories each
 * read one JSON object and take already built child dictionaries. The values of those dictionaries
 * become the observable collections, in the order the dictionary enumerates them. Location also
 * builds a mailto link that lists its audiometers' due dates.
 */
using BrireTo.SelmeVex.LDCommon.Properties;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using BrireTo.SelmeVex.LDCommon.Core;

namespace BrireTo.SelmeVex.G4.Models
{
    public class CalDueReport
    {
        public ObservableCollection<Customer> Customers { get; set; } = new ObservableCollection<Customer>();

        public DateTime End { get; set; }

        /// <summary>
        /// Inserts End's short date, in the current culture, into the report title resource.
        /// </summary>
        public String EndString => String.Format(Resources.GIDS_AudCalDueReportTitle, End.ToShortDateString());
    }

    public class Customer
    {
        public static Customer FromJSON(JObject custJson, IDictionary<String, Location> locations = null) => 
            new Customer((string)custJson["Name"], locations);


        public Customer(string name, IDictionary<String, Location> locations)
        {
            CustomerName = name;
            // A null dictionary gives an empty collection rather than a null one.
            Locations = new ObservableCollection<Location>(locations?.Values ?? Enumerable.Empty<Location>());
        }


        public String CustomerName { get; set; }
        public ObservableCollection<Location> Locations { get; set; }
    }

    public class Location
    {
        public static Location FromJSON(JObject locJson, IDictionary<String, Audiometer> audiometers = null)
        {
            var name = (string)locJson["Name"];
            // Missing JSON fields print as empty text, so a location with none of them gives " ,
            // ". That trims to a single comma, which the constructor turns into an empty address.
            var address = String.Format("{0} {1}, {2} {3}",
                locJson["Address1"], locJson["City"], locJson["State"], locJson["PostalCode"]);

            var contact = new ContactInfo((string)locJson["ContactName"],
                (string)locJson["ContactPhone"], (string)locJson["ContactEmail"]);

            return new Location(name, address, contact, audiometers);
        }


        public Location(String name, String address, ContactInfo contact, IDictionary<String, Audiometer> audiometers = null)
        {
            LocationName = name;
            // The address is kept only if its trimmed text is longer than one character; address
            // must not be null.
            Address = (address.Trim().Length > 1) ? address : "";
            Contact = contact;
            Audiometers = new ObservableCollection<Audiometer>(audiometers?.Values ?? Enumerable.Empty<Audiometer>());

        }

        /// <summary>
        /// Rebuilt on each read. The fixed subject and greeting text is pre-encoded (%20 space, %2C
        /// comma, %0A line feed). Each audiometer line is the model, then "SN-" with the serial,
        /// then "Due By" with the date in the current culture's default format, and the lines are
        /// joined with newlines.
        /// </summary>
        public string EmailBody 
        {
            get
            {
                string emailBody;
                string audBody = string.Join("\n", Audiometers.Select(a => string.Format("{0} SN-{1} Due By {2}", a.Model, a.SerialNumber, a.CalDueDate)));

                emailBody = "mailto:" + Contact.Email + "?subject=Calibrating%20Your%20Audiometers" +
                    "&body=" + Contact.FullName + "%2C%0A%0A" +
                    "The%20follow%20are%20due%20for%20calibration%3A%0A" +
                    audBody;

                return emailBody;
            }
        }

        public String LocationName { get; set; }
        public ContactInfo Contact { get; set; }
        public String Address { get; set; }
        public ObservableCollection<Audiometer> Audiometers { get; set; }
    }

    public class Audiometer
    {
        public static Audiometer FromJSON(JObject audJson, Dictionary<string, JObject> modelMap)
        {
            // ModelId is looked up in modelMap to get the model name, so an id missing from the
            // map throws KeyNotFoundException; CalDueDate must be an integer.
            var model = (string)modelMap[(string)audJson["ModelId"]]["Name"];
            var serial = (string)audJson["SerialNumber"];
            var calDueEpoch = (int)audJson["CalDueDate"];

            return new Audiometer(model, serial, calDueEpoch);
        }

        public Audiometer(string model, string serialNumber, int calDueDate)
        {
            Model = model;
            SerialNumber = serialNumber;
            // The due date is stored as seconds after SlmConstants.Epoch; 86400 gives one day
            // after it.
            CalDueDate = SlmConstants.Epoch.AddSeconds(calDueDate);
        }

        public String Model { get; set; }
        public String SerialNumber { get; set; }
        public DateTime CalDueDate { get; set; }

    }

    public class ContactInfo
    {
        public ContactInfo(String name, String phone, String email)
        {
            FullName = name;
            Phone = phone;
            Email = email;
        }

        public String FullName { get; set; }
        public String Phone { get; set; }
        public String Email { get; set; }
    }

}
