/*
 * An immutable postal address (country, postal code, locality, two administrative areas, route,
 * street number and a location string) that converts to and from a flat JSON object. ToJSON and
 * FromJSON use the same eight camel-case keys, so an object written by ToJSON reads back into an
 * equal address.
 */
using Commons.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace FiscalCore.Core.DTO
{
    public class AddressDTO
    {

        public AddressDTO(string countryName, string postalCode, string locality, string administrativeArea1, string administrativeArea2,
            string route, string streetNumber, string location)
        {
            this.CountryName = countryName;
            this.PostalCode = postalCode;
            this.Locality = locality;
            this.AdministrativeArea1 = administrativeArea1;
            this.AdministrativeArea2 = administrativeArea2;
            this.Route = route;
            this.StreetNumber = streetNumber;
            this.Location = location;
        }


        public string CountryName { get; }
        /// <summary>
        /// PostalCode is the only property with a setter, so it is the only field that can change
        /// after construction.
        /// </summary>
        public string PostalCode { get; set; }
        public string Locality { get; }
        public string AdministrativeArea1 { get; }
        public string AdministrativeArea2 { get; }
        public string Route { get; }
        public string StreetNumber { get; }
        public string Location { get; }

        public JObject ToJSON()
        {
            var result = new JObject()
            {
                ["countryName"] = CountryName,
                ["postalCode"] = PostalCode,
                ["locality"] = Locality,
                ["administrativeArea1"] = AdministrativeArea1,
                ["administrativeArea2"] = AdministrativeArea2,
                ["route"] = Route,
                ["streetNumber"] = StreetNumber,
                ["location"] = Location,
            };

            return result;
        }
        /// <summary>
        /// Each key is read with Helper.getString. Any exception from those reads or from the
        /// constructor, including a null data argument, makes the method return null instead of
        /// throwing, so callers must check for null.
        /// </summary>
        public static AddressDTO FromJSON(JObject data)
        {
            try
            {
                return new AddressDTO(
                    Helper.getString(data, "countryName"),
                    Helper.getString(data, "postalCode"),
                    Helper.getString(data, "locality"),
                    Helper.getString(data, "administrativeArea1"),
                    Helper.getString(data, "administrativeArea2"),
                    Helper.getString(data, "route"),
                    Helper.getString(data, "streetNumber"),
                    Helper.getString(data, "location"));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
