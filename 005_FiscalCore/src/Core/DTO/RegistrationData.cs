/*
 * Holds a fiscal module's registration details and moves them to and from the module's preference
 * store as JSON. Plain fields are filled by the constructor or setters. Save writes them all under
 * the "registrationData" key, and the static load rebuilds an instance from that key or returns
 * null. The default tax system and default calculation type are kept apart, each under its own
 * preference key, read in the constructor and written by their setters. Of the plain properties,
 * only the CashierName setter persists at once; other changes need an explicit Save.
 */
using Commons.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace FiscalCore.Core.DTO
{
    public class RegistrationData
    {
        /// <summary>
        /// Source of the Preferences store used for loading, saving and the two defaults.
        /// </summary>
        private readonly BaseFiscalModuleWrapper fiscalModule;

        private string username;

        private string userTIN;

        /// <summary>
        /// Starts empty, and the setter turns null into empty, so this field is not null.
        /// </summary>
        private string activationCode = String.Empty;

        private string registrationNumber;

        private string serialNumber;

        private string cashierName;

        private string address;

        private string place;

        private string companyName;

        private byte[] taxSystems;

        private bool vatFlag;

        private int businessType;

        private int serviceType;

        private int taxDepartment;

        private byte[] calcTypes;

        private DateTime registrationDate;

        private AddressDTO addressDTO;

        /// <summary>
        /// Stored under its own preference key rather than in the registration JSON.
        /// </summary>
        private byte defaultTaxSystem;

        private byte defaultCalcType;

        /// <summary>
        /// Every value is taken as given except userTIN, which must not be null; the two defaults
        /// come from preferences, falling back to 0 when absent.
        /// </summary>
        public RegistrationData(BaseFiscalModuleWrapper fiscalModule, string username, string userTIN, string registrationNumber, string serialNumber, string cashierName, string address, string place, string companyName, byte[] taxSystems, bool vatFlag, int businessType, int serviceType, int taxDepartment, byte[] calcTypes, DateTime registrationDate, AddressDTO addressDTO)
        {
            this.fiscalModule = fiscalModule;
            this.username = username;
            if (userTIN == null)
            {
                // Only the constructor checks for null; the UserTIN setter accepts null.
                throw new ArgumentNullException("userTIN");
            }
            this.userTIN = userTIN;
            this.registrationNumber = registrationNumber;
            this.serialNumber = serialNumber;
            this.cashierName = cashierName;
            this.address = address;
            this.place = place;
            this.companyName = companyName;
            this.taxSystems = taxSystems;
            this.vatFlag = vatFlag;
            this.businessType = businessType;
            this.serviceType = serviceType;
            this.taxDepartment = taxDepartment;
            this.calcTypes = calcTypes;
            this.registrationDate = registrationDate;
            this.addressDTO = addressDTO;
            defaultTaxSystem = (byte)fiscalModule.Preferences.GetInt("defaultTaxSystem", 0);
            defaultCalcType = (byte)fiscalModule.Preferences.GetInt("defaultCalcType", 0);
        }

        /// <summary>
        /// Кто регистрирует (если это регистрация)
        /// </summary>
        public string Username
        {
            get
            {
                return username;
            }

            set
            {
                username = value;
            }
        }

        /// <summary>
        /// ИНН пользователя
        /// </summary>
        public string UserTIN
        {
            get
            {
                return userTIN;
            }

            set
            {
                userTIN = value;
            }
        }

        /// <summary>
        /// Регистрационный номер
        /// </summary>
        public string RegistrationNumber
        {
            get
            {
                return registrationNumber;
            }

            set
            {
                registrationNumber = value;
            }
        }

        /// <summary>
        /// Серийный номер
        /// </summary>
        public string SerialNumber
        {
            get
            {
                return serialNumber;
            }

            set
            {
                serialNumber = value;
            }
        }

        /// <summary>
        /// Имя кассира
        /// </summary>
        public string CashierName
        {
            get
            {
                return cashierName;
            }

            // Changing the cashier name saves the whole registration right away; other setters do
            // not.
            set
            {
                cashierName = value;
                Save();
            }
        }

        /// <summary>
        /// Строка адреса
        /// </summary>
        public string Address
        {
            get
            {
                return address;
            }

            set
            {
                address = value;
            }
        }

        /// <summary>
        /// Структурированный адрес
        /// </summary>
        public AddressDTO AddressDTO
        {
            get
            {
                return addressDTO;
            }
            set
            {
                addressDTO = value;
            }
        }

        /// <summary>
        /// Место работы
        /// </summary>
        public string Place
        {
            get
            {
                return place;
            }

            set
            {
                place = value;
            }
        }

        /// <summary>
        /// Компания
        /// </summary>
        public string CompanyName
        {
            get
            {
                return companyName;
            }

            set
            {
                companyName = value;
            }
        }

        /// <summary>
        /// Системы налогообложения
        /// </summary>
        public byte[] TaxSystems
        {
            get
            {
                return taxSystems;
            }

            set
            {
                taxSystems = value;
            }
        }

        /// <summary>
        /// Плательщик ндс
        /// </summary>
        public bool VatFlag
        {
            get
            {
                return vatFlag;
            }

            set
            {
                vatFlag = value;
            }
        }

        /// <summary>
        /// Тип деятельности
        /// </summary>
        public int BusinessType
        {
            get
            {
                return businessType;
            }

            set
            {
                businessType = value;
            }
        }

        /// <summary>
        /// Тип сферы обслуживания
        /// </summary>
        public int ServiceType
        {
            get
            {
                return serviceType;
            }

            set
            {
                serviceType = value;
            }
        }

        /// <summary>
        /// Код налогового органа
        /// </summary>
        public int TaxDepartment
        {
            get
            {
                return taxDepartment;
            }

            set
            {
                taxDepartment = value;
            }
        }

        /// <summary>
        /// Возможные типы расчетов
        /// </summary>
        public byte[] CalcTypes
        {
            get
            {
                return calcTypes;
            }

            set
            {
                calcTypes = value;
            }
        }

        /// <summary>
        /// Дата регистрации
        /// </summary>
        public DateTime RegistrationDate
        {
            get
            {
                return registrationDate;
            }

            set
            {
                registrationDate = value;
            }
        }

        /// <summary>
        /// Установленный код услуги
        /// </summary>
        public string ActivationCode
        {
            get
            {
                return activationCode;
            }

            // Null becomes an empty string, so ToJSON always writes a string for this key.
            set
            {
                activationCode = value == null ? string.Empty : value;
            }
        }

        /// <summary>
        /// Система налогообложения по умолчанию
        /// </summary>
        public byte DefaultTaxSystem
        {
            get => defaultTaxSystem;
            // The value is written to preferences as an int under "defaultTaxSystem", the key the
            // constructor reads it from.
            set
            {
                defaultTaxSystem = value;
                fiscalModule.Preferences.Set("defaultTaxSystem", (int)value);
            }
        }

        /// <summary>
        /// Признак расчета по умолчанию
        /// </summary>
        public byte DefaultCalcType
        {
            get => defaultCalcType;
            // Persisted like DefaultTaxSystem, under "defaultCalcType".
            set
            {
                defaultCalcType = value;
                fiscalModule.Preferences.Set("defaultCalcType", (int)value);
            }
        }

        /// <summary>
        /// Сохранить данные регистрации в локальное хранилище
        /// </summary>
        public void Save()
        {
            // Errors from building the JSON, for example a null taxSystems or calcTypes array, are
            // printed to the console and not passed on, so a failed save goes unnoticed by the
            // caller.
            try
            {
                fiscalModule.Preferences.Set("registrationData", ToJSON());
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        /// <summary>
        /// Replaces the stored registration with an empty JSON object instead of removing the key;
        /// the two default preferences are left untouched.
        /// </summary>
        public void Clear()
        {
            fiscalModule.Preferences.Set("registrationData", new JObject());
        }

        /// <summary>
        /// Загрузить из хранилища данные объекта
        /// </summary>
        /// <returns></returns>
        public static RegistrationData load(BaseFiscalModuleWrapper fiscalModule)
        {
            // No stored object means no registration, and the result is null.
            JObject jo = fiscalModule.Preferences.GetJObject("registrationData");
            if (jo == null) return null;
            try
            {
                AddressDTO address = null;
                // The structured address is optional and stays null when the key is absent, the
                // mirror of ToJSON writing it only when set.
                if (jo.ContainsKey("addressData"))
                {
                    address = AddressDTO.FromJSON(Helper.getObject(jo, "addressData", true));
                }
                RegistrationData data = new RegistrationData(fiscalModule,
                                     Helper.getString(jo, "username"),
                                     Helper.getString(jo, "userTIN"),
                                     Helper.getString(jo, "registrationNumber"),
                                     Helper.getString(jo, "serialNumber"),
                                     Helper.getString(jo, "cashierName"),
                                     Helper.getString(jo, "address"),
                                     Helper.getString(jo, "place"),
                                     Helper.getString(jo, "companyName"),
                                     Helper.getArray(jo, "taxSystems").Select(t => (byte)t).ToArray(),
                                     Helper.getBool(jo, "vatFlag"),
                                     Helper.getInt(jo, "businessType"),
                                     Helper.getInt(jo, "serviceType"),
                                     Helper.getInt(jo, "taxDepartment"),
                                     Helper.getArray(jo, "calcTypes").Select(t => (byte)t).ToArray(),
                                     Helper.parseDate(Helper.getString(jo, "date"), System.Globalization.DateTimeStyles.AssumeLocal),
                                     address
                                     );
                // Older data without this key keeps the empty default.
                if (jo.ContainsKey("activationCode"))
                    data.ActivationCode = Helper.getString(jo, "activationCode");
                return data;
            }
            catch (Exception e)
            {
                // Any parsing failure is logged and the stored data treated as absent, returning
                // null instead of throwing.
                Console.WriteLine(e);
                // Сбрасываем в случае к фигам собачим
                return null;
            }
        }



        /// <summary>
        /// Produces the object that Save stores and load reads; the keys match those load looks up,
        /// and the two default values are not included.
        /// </summary>
        public JObject ToJSON()
        {
            JObject json = new JObject();

            json["username"] = username;
            json["userTIN"] = userTIN;
            json["registrationNumber"] = registrationNumber;
            json["serialNumber"] = serialNumber;
            json["cashierName"] = cashierName;
            json["address"] = address;
            json["place"] = place;
            json["companyName"] = companyName;
            var arr = new JArray();
            // Iterating a null array throws here, which Save catches.
            foreach (var i in taxSystems)
            {
                arr.Add(i);
            }
            json["taxSystems"] = arr;
            json["vatFlag"] = vatFlag;
            json["businessType"] = businessType;
            json["serviceType"] = serviceType;
            json["taxDepartment"] = taxDepartment;
            arr = new JArray();
            foreach (var i in calcTypes)
            {
                arr.Add(i);
            }
            json["calcTypes"] = arr;
            json["date"] = Helper.dateToString(registrationDate);
            json["username"] = username;
            json["activationCode"] = activationCode;
            // Written only when present, so load's ContainsKey check leaves the address null
            // otherwise.
            if (addressDTO != null)
            {
                json["addressData"] = addressDTO.ToJSON();
            }
            return json;
        }
    }
}
