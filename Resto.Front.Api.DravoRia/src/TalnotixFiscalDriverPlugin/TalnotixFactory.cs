/*
 * Serves as the host's cash register factory. A single lazily created instance builds its default
 * device settings once. Create makes a TalnotixCashRegister for each device and keeps the latest
 * one in the static Register property. The defaults combine fixed name fields, a row-width
 * setting, nine payment types, tax items read once from ExternalCommandLauncher's VAT table, and
 * every public static field of TalnotixSettings picked up by reflection. TalnotixSettings later
 * reads those same settings back by name from a CashRegisterSettings instance.
 */
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Settings;
using Resto.Front.Api.Devices;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Resto.Front.Api.DravoRia.Helpers;
using Resto.Front.Api.DravoRia.Resourses;

namespace Resto.Front.Api.TalnotixFiscalDriverPlugin
{
    internal sealed class TalnotixFactory : ICashRegisterFactory
    {
        private const string CashRegisterName = "Talnotix Cash Register";

        private static TalnotixFactory _instance;
        /// <summary>
        /// Null until the first Create call, and replaced on every later call. The plug-in
        /// constructor matches points of sale against this register's DeviceId.
        /// </summary>
        internal static Resto.Front.Api.TalnotixDriverPlugin.TalnotixCashRegister.TalnotixCashRegister Register { get; private set; }

        /// <summary>
        /// The first read runs the constructor, which reaches ExternalCommandLauncher.GetVatTable
        /// through DefaultTaxes. The plug-in constructor calls ExternalCommandLauncher.Start before
        /// it reads Instance.
        /// </summary>
        internal static TalnotixFactory Instance => _instance ?? (_instance = new TalnotixFactory());

        /// <summary>
        /// Built on first read and cached, so the VAT table is queried once and later changes to it
        /// are not picked up.
        /// </summary>
        public static List<FiscalRegisterTaxItem> DefaultTaxes => _defaultTaxes ?? (_defaultTaxes = GetTaxes());

        private static List<FiscalRegisterTaxItem> _defaultTaxes;

        private TalnotixFactory()
        {
            // Computed once here, so every read of DefaultDeviceSettings returns the same object.
            DefaultDeviceSettings = InitDefaultDeviceSettings();
        }

        public string FactoryCode => CashRegisterName;

        public string Description => CashRegisterName;

        public DeviceSettings DefaultDeviceSettings { get; }

        public ICashRegister Create(Guid deviceId, CashRegisterSettings settings)
        {

            // Settings are required, since the register is built from them.
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));

            // Stored before returning so that Register always points at the most recently created
            // device.
            Register = new Resto.Front.Api.TalnotixDriverPlugin.TalnotixCashRegister.TalnotixCashRegister(deviceId, settings);
            return Register;
        }

        /// <summary>
        /// Заполнение и привязка полей для окна неподключенной кассы в RMSMANAGER
        /// </summary>
        private CashRegisterSettings InitDefaultDeviceSettings()
        {
            const int defaultSymbolsPerRow     = 42;     //Значение по умолчанию ( можно изменять в настройках самого драйвера, но в пределах допустимого)
            const int maxGlobalSymbolsPerRow   = 100;    //Максимальное допустимое значение(самое маленькое нечитаемое)
            // The host limits Font0Width to the range 10 through 100, with 42 used until the
            // driver settings change it.
            const int minGlobalSymbolsPerRow   = 10;     //Минимальное допустимое значение(самое большое читаемое)

            // Every public static field of TalnotixSettings becomes an item in Settings; such a
            // field must hold a DeviceSetting, or the cast throws here.
            return new CashRegisterSettings
            {

                //Отдельно обозначенные поля
                FactoryCode = FactoryCode,
                Description = Description,
                FriendlyName = FactoryCode,

                //Основные поля
                Settings = new List<DeviceSetting>(typeof(TalnotixSettings).GetFields(BindingFlags.Static | BindingFlags.Public).Select(info => (DeviceSetting)info.GetValue(null))),

                Font0Width = new DeviceNumberSetting
                {
                    Name = "Font0Width",
                    Value = defaultSymbolsPerRow,  
                    Label = Resource.ResourceManager.GetString(nameof(Resource.SymbolsPerRowString), CultureInfo.CurrentCulture),
                    MaxValue = maxGlobalSymbolsPerRow,   
                    MinValue = minGlobalSymbolsPerRow,  
                    SettingKind = DeviceNumberSettingKind.Integer
                    
                },

                OfdProtocolVersion = new DeviceCustomEnumSetting
                {
                    Name = "OfdProtocolVersion",
                    Label = Resource.ResourceManager.GetString(nameof(Resource.OfdString), CultureInfo.CurrentCulture),
                    Values = new List<DeviceCustomEnumSettingValue>
                    {
                        new DeviceCustomEnumSettingValue
                        {
                            Name = "",      
                            IsDefault = true,
                            Label = Resource.ResourceManager.GetString(nameof(Resource.OfdString), CultureInfo.CurrentCulture)
                        }
                    },
                },

                // Указание поддерживаемых системой платежных типов ( Платежи согласно ЕФТ - можно дополнить, но не убирать - они используются для расчета) 
                FiscalRegisterPaymentTypes = GetPaymentTypes(),
                // Брендуем налоги, полученные с СВ
                FiscalRegisterTaxItems = DefaultTaxes
            };
        }

        /// <summary>
        /// Lists Cash plus rCredit1 to rCredit8, nine types in all. Each Id is paired with a short
        /// display name.
        /// </summary>
        private List<FiscalRegisterPaymentType> GetPaymentTypes()
        {
            return new List<FiscalRegisterPaymentType>
            {
                new FiscalRegisterPaymentType { Id = "Cash",           Name = "Cash"},     // Платеж наличкой
                // Остальные типы платежей 
                new FiscalRegisterPaymentType { Id = "rCredit1",        Name = "1"},        
                new FiscalRegisterPaymentType { Id = "rCredit2",        Name = "2"},
                new FiscalRegisterPaymentType { Id = "rCredit3",        Name = "3"},
                new FiscalRegisterPaymentType { Id = "rCredit4",        Name = "4"},
                new FiscalRegisterPaymentType { Id = "rCredit5",        Name = "5"},
                new FiscalRegisterPaymentType { Id = "rCredit6",        Name = "6"},
                new FiscalRegisterPaymentType { Id = "rCredit7",        Name = "7"},
                new FiscalRegisterPaymentType { Id = "rCredit8",        Name = "8"}
            };
        }

        private static List<FiscalRegisterTaxItem> GetTaxes()
        {
            List<FiscalRegisterTaxItem> taxes = new List<FiscalRegisterTaxItem>();

            // Each VAT table entry becomes one tax item, and an empty table gives an empty list.
            foreach (KeyValuePair<string, string> taxRate in ExternalCommandLauncher.GetVatTable())
            {
                // The key becomes the tax item's code. The value is parsed with FromMoneyString as
                // the rate. The label is the localized tax category text followed directly by the
                // key.
                taxes.Add(new FiscalRegisterTaxItem(taxRate.Key, true, false, taxRate.Value.FromMoneyString(), Resource.ResourceManager.GetString(nameof(Resource.TaxCategoryString), CultureInfo.CurrentCulture) + taxRate.Key));  //taxRate.Key - ключ из get_vat_table
            }
            return taxes;
        }

    }


    // настройки для меню
    // все параметры для настроек задаются здесь и инициализируются в InitDefaultDeviceSettings
    internal sealed class TalnotixSettings
    {
        private readonly CashRegisterSettings deviceSettings;
        // Шаблон печати заглушек при маркировании
        public static readonly DeviceStringSetting DefaultNoPrintReceiptTemplateSettings = new DeviceStringSetting
        {
            Name = "NoPrintReceiptTemplate",
            Value = "NoPrint",
            Label = Resource.NoPrintReceiptTemplateLabel ?? "",
        };

        public static readonly DeviceBooleanSetting DefaultWaitingForTheDocumentHandler = new DeviceBooleanSetting
        {
            Name = "WaitingForTheDocumentHandler",
            Value = false,
            Label = Resource.WaitingForTheDocumentHandler
        };

        // Включение/выключение функции оплаты доставки предоплатой.
        public static readonly DeviceBooleanSetting DefaultEnableDeliveryPrepayment = new DeviceBooleanSetting
        {
            Name = "EnableDeliveryPrepayment",
            Value = false,
            Label = Resource.EnableDeliveryPrepayment
        };

        /// <summary>
        /// The settings must not be null, because every property below dereferences them.
        /// </summary>
        public TalnotixSettings(CashRegisterSettings settings)
        {
            deviceSettings = settings;
        }
        
        public DeviceStringSetting NoPrintReceiptTemplateSettings => GetSetting<DeviceStringSetting>("NoPrintReceiptTemplate");


        /// <summary>
        /// Looks a setting up by its Name and returns null when none matches. The cast throws if a
        /// setting with that name has a different type. The names used here match the Name values
        /// of the static defaults above.
        /// </summary>
        private T GetSetting<T>(string name) where T : DeviceSetting =>
            (T)deviceSettings.Settings.FirstOrDefault(setting => setting.Name == name);

        /// <summary>
        /// Both properties read the host's saved values, not the static defaults, so they reflect
        /// whatever the user configured.
        /// </summary>
        public DeviceBooleanSetting WaitingForTheDocumentHandler => GetSetting<DeviceBooleanSetting>("WaitingForTheDocumentHandler");
        public DeviceBooleanSetting EnableDeliveryPrepayment => GetSetting<DeviceBooleanSetting>("EnableDeliveryPrepayment");
    }
}
