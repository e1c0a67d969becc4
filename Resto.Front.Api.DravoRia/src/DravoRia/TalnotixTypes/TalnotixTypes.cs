using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Resto.Front.Api.DravoRia.TalnotixTypes
{
    /// <summary>
    /// Тип дополнительной наценки/скидки
    /// </summary>
    internal enum DAType
    {
        /// <summary>
        /// Скидка/наценка в процентах от количества (0 ≤ X ≤ 99.99)
        /// </summary>
        Percent = 1,
        /// <summary>
        /// Скидка/наценка в денежном выражении (-Amoun ≤ Y ≤ Amoun, Y меняет знак Amoun)
        /// </summary>
        Absolute = 2
    }

    /// <summary>
    /// Типы источников информации
    /// </summary>
    internal enum EInfoType
    {
        /// <summary>
        /// Суммарное количество начатых чеков
        /// </summary>
        TotalStartedReceipt = 0,
        /// <summary>
        /// Оборот за день
        /// </summary>
        TurnoverOfTheDay = 1,
        /// <summary>
        /// Суммарный порядковый номер следующего чека
        /// </summary>
        TotalNumberNextReceipt  = 2,
        /// <summary>
        /// Заводской номер ККМ
        /// </summary>
        UniqueNumber  = 3,
        /// <summary>
        /// Версия ПО
        /// </summary>
        Version = 4,
        /// <summary>
        /// Дата ККМ
        /// </summary>
        Date = 5,
        /// <summary>
        /// Время ККМ
        /// </summary>
        Time  = 6,
        /// <summary>
        /// Номер последовательного Z-отчета
        /// </summary>
        NumberZReport = 7,
        /// <summary>
        /// Количество фискальных чеков в текущем сменном отчете
        /// </summary>
        NumberFiscalReceiptsD = 8,
        /// <summary>
        /// Состояние ККМ
        /// </summary>
        State = 9,
        /// <summary>
        /// Налоговая ставка %0
        /// </summary>
        VATTableItem0 = 40,
        /// <summary>
        /// Налоговая ставка 20%
        /// </summary>
        VATTableItem1 = 41,
        /// <summary>
        /// Налоговая ставка 10%
        /// </summary>
        VATTableItem2 = 42,
        /// <summary>
        /// Налоговая ставка 5%
        /// </summary>
        VATTableItem3 = 43,
        /// <summary>
        /// Налоговая ставка 8%
        /// </summary>
        VATTableItem4  = 44,
        /// <summary>
        /// Налоговая ставка 18%
        /// </summary>
        VATTableItem5 = 45,
        /// <summary>
        /// Сумма наличных в кассовом ящике (делить на 100)
        /// </summary>
        AmountInCashDrawer = 50,
        /// <summary>
        /// Продано за наличные
        /// </summary>
        SalesInCash = 130
    }

    /// <summary>
    /// Типы состояния ККМ
    /// </summary>
    internal enum BrideZoState
    {
        /// <summary>
        /// Режим ожидания
        /// </summary>
        IDLE,
        /// <summary>
        /// Режим нефискального продажного чека
        /// </summary>
        NONFIS,
        /// <summary>
        /// Режим фискального продажного чека
        /// </summary>
        FIS,
        /// <summary>
        ///  Режим ожидания после Z-отчета
        /// </summary>
        ZIDLE = 4,
        /// <summary>
        /// Режим кэширования документа
        /// </summary>
        CACHE,
        /// <summary>
        /// Режим подписи документа
        /// </summary>
        SIGN = 9
    }
    
    /// <summary>
    /// Перечисление типов форматирования документов
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    internal enum FormatDocumentType
    {
        /// <summary>
        /// None is 0, the enum default. A field of this type that is never set reads as None and is
        /// written as "None", not as a number.
        /// </summary>
        [EnumMember(Value = "None")]
        None,
        /// <summary>
        /// Header and Footer have EnumMember values that equal their member names. Renaming either
        /// member without keeping its Value would change the JSON text.
        /// </summary>
        [EnumMember(Value = "Header")]
        Header,
        [EnumMember(Value = "Footer")]
        Footer,
        /// <summary>
        /// The JSON text is lowercase "section", unlike the member name. StringEnumConverter writes
        /// and reads the EnumMember value, so renaming this member keeps the JSON the same, but
        /// editing the Value changes what is written and what stored text is matched.
        /// </summary>
        [EnumMember(Value = "section")]
        Section,
        /// <summary>
        /// Written as lowercase "qr". Existing layouts that use this spelling depend on it staying
        /// the same.
        /// </summary>
        [EnumMember(Value = "qr")]
        Qr,
        /// <summary>
        /// Written as lowercase "name", while Header and Footer keep their capital letters. The
        /// casing here is mixed, so each Value has to be kept exactly as it is.
        /// </summary>
        [EnumMember(Value = "name")]
        Name
    }
}
