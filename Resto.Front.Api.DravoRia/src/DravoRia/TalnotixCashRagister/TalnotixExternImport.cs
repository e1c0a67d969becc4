using System;
using System.Runtime.InteropServices;

namespace Resto.Front.Api.DravoRia.TalnotixCashRagister
{
    /// <summary>
    /// Класс, описывающий импорт внешних библиотек данной библиотеки внешних функций
    /// </summary>
    static class TalnotixExternImport 
    {
        /// <summary>
        /// Сброс фискальной памяти (при исправлении неисправностей)
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int ResetFiscal();

        /// <summary>
        /// Регистрация юретской единицы (при регистрации фискального устройства в налоговой)
        /// </summary>
        /// <param name="pstrDate">Дата последней необнуляемой памяти. Задаётся в формате ГГГГММДД. При нулевом значении дата принимается за 20150101.</param>
        /// <param name="pstrCompanyCode">12 символьный код предприятия-регистратора (цифрами). При нулевом значении код принимается за 999999999000 (когда фискальный принтер ещё не регистриван).</param>
        /// <param name="pstrCompanyName">Название предприятия-регистратора.</param>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int FiscalizationRegistration(IntPtr pstrDate, IntPtr pstrCompanyCode, IntPtr pstrCompanyName);

        /// <summary>
        /// Устанавливает тип используемого фискального принтера:
        ///              0 - Тип оборудования не задан (использует текущий).
        ///              1 - Принтер POS Link.
        ///              2 - Принтер ELTRADE 200S.
        ///              3 - Принтер TALNOTIX FP-01K, FP-02K, FP-02KS, FP-03KW.
        ///              4 - Принтер DATECS DP-50 PC, DF-50 PC, DP-25, WP-50, DP-150, WP-500, DP-250, DPп-35, WPп-45, FMP-350, FMP-55, FMP-350 X, FMP-55 X.
        ///              5 - Принтер ELTRADE 200Sx.
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int SetPrinterType(int iPrinterType);

        /// <summary>
        /// Установка режима компрессии данных передаваемых от оборудования:
        ///             0 - Отключить компрессию.
        ///             1 - Включить компрессию.
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int SetCompressionMode(int iCompression);

        /// <summary>
        /// Установка импульсов для подключаемого денежного ящика:
        ///    iImpulse1, iImpulse2 от 0 до 400.
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int SetTillImpulse(int iImpulse1, int iImpulse2);

        /// <summary>
        /// Устанавливает данные в заголовочную часть фискального кассового чека кассового чека
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int SetHeader(IntPtr pstrHeader1, IntPtr pstrHeader2, IntPtr pstrHeader3, IntPtr pstrHeader4);

        /// <summary>
        /// Установка строк подвала и их атрибутов:
        /// Значение iAttrib не поддерживается.
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int SetFooter(int iAttrib1, IntPtr pstrLine1, int iAttrib2, IntPtr pstrLine2, int iAttrib3, IntPtr pstrLine3, int iAttrib4, IntPtr pstrLine4);

        /// <summary>
        /// Фиксирование данных регистрации НДС групите:
        /// iVATID = 1 — HДС група А = 20%(по подразбиране за фиск.касови апарати)
        /// iVATID = 2 — HДС група Б = 9%
        /// iVATID = 3 — HДС група В = 0%
        /// iVATID = 4 — HДС група Г = без(по подразбиране за електронни касови апарати)
        /// iVATID = 5 — HДС група без ДДС = без(по подразбиране за електронни касови апарати)
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int SetVat(int iVATID, double rVATValue);

        /// <summary>
        /// Defines one currency by its number, a text description and an exchange rate. The
        /// description is passed as a raw IntPtr, so CharSet.Unicode does not convert it. The
        /// caller chooses the buffer's encoding, keeps it alive for the whole call and frees it
        /// afterwards. The rate crosses as a double, so it carries binary floating-point rounding.
        /// The int result is returned unchanged and is not checked here.
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int SetCurrency(int iCurrencyID, IntPtr pstrDescription, double rRate);

        /// <summary>
        /// Gives a description to the credit payment type with the given number. As with
        /// SetCurrency, the description is an unmanaged buffer the caller fills, keeps alive during
        /// the call and releases afterwards. The declared CharSet has no effect on an IntPtr
        /// argument.
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int SetCredit(int iCreditID, IntPtr pstrDescription);

        /// <summary>
        /// Включение или выключение подвала:
        /// iEnable = 1 – включить
        /// iEnable = 0 – выключить
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int EnableFooter(int iEnable);

        /// <summary>
        /// Закрытие ФМ-съёма (Печат Z за фискалния принтер)
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int CloseECRDay();

        /// <summary>
        /// Форсированное закрытие ФМ-съёма
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int ForceCloseECRDay();

        /// <summary>
        /// Инициализирует электронный кассовый апарат
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int InitializeECR();

        /// <summary>
        /// Печат памет (Z-report)
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int PrintECRReport();

        /// <summary>
        /// Получение информации о фискальном устройстве:
        /// iType = 1 - Номер модели и компьютерный номер фискального печатающего устройства.
        /// iType = 2 - Версия микропрограммы и контрольная сумма.
        /// iType = 3 - Фискальный номер.
        /// iType = 4 - Код и название регистратора.
        /// iType = 5 - Информация о фискальной памяти.
        /// iType = 6 - Информация о пинфаде.
        /// iType = 7 - Название лицензионного предприятия и номер лицензии.
        /// iType = 8 - Номер налогоплательщика
        /// iType = 9 - Номер или название ЭКА.
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int GetFiscalInfo(int iType, out IntPtr pstrResult);

        /// <summary>
        /// Печат на таблица данъци
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int PrintVatTable();

        /// <summary>
        /// Печат на таблица разходи
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int PrintCredits();

        /// <summary>
        /// Печат на таблица валути
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int PrintCurrencyTable();

        /// <summary>
        /// Получение данных с магнитной полосы банковской карточки
        /// </summary>
        /// <param name="pstrTrack1Data">Строка данных с первой дорожки магнитной полосы банковской карточки. Буфер должен быть не менее 512 символов.</param>
        /// <param name="pstrTrack2Data">Строка данных со второй дорожки магнитной полосы банковской карточки. Буфер должен быть не менее 512 символов.</param>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int GetCardTrackData(IntPtr pstrTrack1Data, IntPtr pstrTrack2Data);

        /// <summary>
        /// Внесение средств в кассу (строго в дату начала фискального кассового чека)
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int MoneyIn(double rSum);

        /// <summary>
        /// Внесение средств в кассу в нправномерная парична единица(строго в дату начала фискального кассового чека)
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int MoneyInCurr(int iCurrencyID, double rSum);

        /// <summary>
        /// Внесение средств в кассу в нправномерная парична единица(строго в дату начала фискального кассового чека)
        /// По този метод плащането в кругла сума с паричен превод се регистрира само по валута
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int MoneyInCurr2(int iCurrencyID, double rSum);

        /// <summary>
        /// Изплащание от касата (сервисно) - строго в дату начала фискального кассового чека
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int MoneyOut(double rSum);

        /// <summary>
        /// Изплащание от касата в неправомерна парична единица (сервисно) - строго в дату начала фискального кассового чека
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int MoneyOutCurr(int iCurrencyID, double rSum);

        /// <summary>
        /// Изплащание от касата в неправомерна парична единица с паричен превод-сервисно (за същите парични единици после в края на деня не трябва да има внесени суми) - строго в дату начала фискального кассового чека
        /// По този метод плащането в кругла сума с паричен превод се регистрира само по валута
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int MoneyOutCurr2(int iCurrencyID, double rSum);

        /// <summary>
        /// Отваря кассовата машина
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int OpenCashDrawer();

        /// <summary>
        /// Печат памет (Z-report)
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int PrintZReport();

        /// <summary>
        /// Печат отчет състояние (Х-отчет)
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int PrintXReport();

        /// <summary>
        /// Мини Х-отчет
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int PrintMiniXReport();

        /// <summary>
        /// Съкратен периодичен отчет (ПО) за интервал от дати
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int PrintSumPeriodicReport(IntPtr pstrDateFrom, IntPtr pstrDateUntil);

        /// <summary>
        /// Подробен периодичен отчет (ПО) за интервал от дати
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int PrintPeriodicReport(IntPtr pstrDateFrom, IntPtr pstrDateUntil);

        /// <summary>
        /// Съкратен периодичен отчет (ПО) за интервал от номера на ФМ-съемите
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int PrintSumPeriodicReportByNumber(int iNumberFrom, int iNumberUntil);

        /// <summary>
        /// Подробен периодичен отчет (ПО) за интервал от номера на ФМ-съемите
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int PrintPeriodicReportByNumber(int iNumberFrom, int iNumberUntil);

        /// <summary>
        /// Команда за индикатора за посетителя
        /// </summary>
        /// <param name="pstrCommand">Буфер със съдържание на командата</param>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int CustomerDisplayPro(IntPtr pstrCommand);

        /// <summary>
        /// Обработка на съобщения на индикатора за посетителя
        /// </summary>
        /// <param name="iType">Номер на метода, който обработва стринговите буфери pstrLine1 и pstrLine2</param>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int CustomerDisplay(int iType, IntPtr pstrLine1, IntPtr pstrLine2);

        /// <summary>
        /// Обработка на съобщения на индикатора за посетителя
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int CustomerDisplay2(IntPtr pstrLine1, IntPtr pstrLine2);

        /// <summary>
        /// Печат на баркод (при фискален принтер)
        /// </summary>
        /// <param name="iSystem">1 - UPC-A;   2 - UPC-E(при UPC-A формат);    3 – UPC-E(при UPC-E формат)    4 - EAN-8     5 - EAN-13(при EAN-13 формат)    6 - EAN-13(при UPC-A формат)   7 - JAN-13</param>
        /// <param name="iHeight">тип µÀÐ - число от 1 до 10; тип PrintNet – число от 1 до 255</param>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int PrintBarCode(int iSystem, int iHeight, IntPtr pstrBarCode);

        /// <summary>
        /// Установка контакта при фискален принтер
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int SetCustomerContact(IntPtr pstrContact);

        /// <summary>
        /// Внеси ден ресурс
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int PrintDepositReceive(IntPtr pstrDescription, double rQuantity, double rUnitPrice);

        /// <summary>
        /// Анулиране на плащането по ден ресурс за текущия касджиски счетоводен ден
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int PrintDepositReceiveVoid(IntPtr pstrDescription, double rQuantity, double rUnitPrice);

        /// <summary>
        /// Отчет работа по Ден ресурс за текущия касджийски счетоводен ден
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int PrintDepositReceiveCredit(IntPtr pstrDescription, double rQuantity, double rUnitPrice);

        /// <summary>
        /// Върни ден ресурс
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int PrintDepositRefund(IntPtr pstrDescription, double rQuantity, double rUnitPrice);

        /// <summary>
        /// Издаване на неФМ кассов чек за плащане с преводно нареждане - край
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int EndNonFiscalReceipt();

        /// <summary>
        /// Издаване на неФМ кассов чек за плачане с преводно нареждане следличка ден –начало. След издаване на Fiscal кассов чек трябва да се приключи платежният финансов документ.
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int BeginNonFiscalReceipt();

        /// <summary>
        /// Печат на нefiscal ред
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int PrintNonFiscalLine(IntPtr pstrLine, int iAttrib);

        /// <summary>
        /// Печат ред какво продадено с тара в нулева основна ставка
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int PrintTareItem(IntPtr pstrDescription, double rQuantity, double rUnitPrice);

        /// <summary>
        /// Сторнира ред какво продадено с тара в нулева основна ставка
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int PrintTareItemVoid(IntPtr pstrDescription, double rQuantity, double rUnitPrice);

        /// <summary>
        /// Начало фискального кассового чека
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int BeginFiscalReceipt();

        /// <summary>
        /// Край на фискален касов бон
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int EndFiscalReceipt(double rCash, double rCredit1, double rCredit2, double rCredit3, double rCredit4);

        /// <summary>
        /// Финализиране на платежен операция с валута
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int EndFiscalReceiptCurr(double rCash, double rCredit1, double rCredit2, double rCredit3, double rCredit4, double rCurrency1, double rCurrency2, double rCurrency3);

        /// <summary>
        /// Финализиране на платежна операция с валута с възможност за затваряне на фискалн бон с до 4 валути и с възможност за приемане на разходи - зависи от фискалния апарат, мини се в качестве разходи към метода PrintCredits
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int EndFiscalReceiptEx(double rCash, double rCredit1, double rCredit2, double rCredit3, double rCredit4, double rCredit5, double rCredit6, double rCredit7, double rCredit8);

        /// <summary>
        /// Финализиране на платежна операция с валута
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int EndRecPayment(double rCash, double rCredit1, double rCredit2, double rCredit3, double rCredit4, double rCurrency1, double rCurrency2, double rCurrency3);

        /// <summary>
        /// Финализиране на платежна операция с валута с възможност за затваряне на фискалн бон с до 4 валути и с възможност за приемане на разходи - зависи от фискалния апарат, мини се в качестве разходи към метода PrintCredits
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int EndRecPaymentEx(double rCash, double rCredit1, double rCredit2, double rCredit3, double rCredit4, double rCredit5, double rCredit6, double rCredit7, double rCredit8);

        /// <summary>
        /// Край на платежна операция
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int EndFiscalCacheReceipt();

        /// <summary>
        /// Начало на връщане на кредити
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int GoodsReturn(double rCash, double rCredit1, double rCredit2, double rCredit3, double rCredit4);

        /// <summary>
        /// Връщане на сума в неправомерни парични единици и кредити
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int GoodsReturnCurr(double rCash, double rCredit1, double rCredit2, double rCredit3, double rCredit4, double rCurrency1, double rCurrency2, double rCurrency3);

        /// <summary>
        /// Връщане на сума в неправомерни парични единици и кредити
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int GoodsReturnEx(double rCash, double rCredit1, double rCredit2, double rCredit3, double rCredit4, double rCredit5, double rCredit6, double rCredit7, double rCredit8);

        /// <summary>
        /// Край на операция за връщане на кредити
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int GoodsReturnCacheReceipt();

        /// <summary>
        /// Приключване на фискален касов предварителен бон
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int EndPreReceipt();

        /// <summary>
        /// Информация за оригиналния данъчен документ при сторнал фискален бон
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int RefundReceiptInfo(IntPtr pstrECR, IntPtr pstrReceiptNo, IntPtr pstrDocNo);

        /// <summary>
        /// Затваряне на фискален касов бон за връщане на неупотребена сума от клиент от предварителен касов бон - към оригиналния предварителния касов бон
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int LinkPreReceipt(IntPtr pstrReceiptNo, double rAmount);

        /// <summary>
        /// Печат на фискална артикул
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int PrintRecItem(IntPtr pstrDescription, double rQuantity, double rUnitPrice, int iVATID, IntPtr pstrDimension);

        /// <summary>
        /// Печат на фискална артикул
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int PrintRecItemEx(IntPtr pstrDescription, double rQuantity, double rUnitPrice, int iVATID, IntPtr pstrDimension, IntPtr pstrGroup);

        /// <summary>
        /// Сторнира фискален артикул
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int ItemReturn(IntPtr pstrDescription, double rQuantity, double rUnitPrice, int iVATID, IntPtr pstrDimension, double rDAInCurrPersent, double rDAInCurrAbsolute);

        /// <summary>
        /// Сторнира фискален артикул
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int ItemReturnEx(IntPtr pstrDescription, double rQuantity, double rUnitPrice, int iVATID, IntPtr pstrDimension, IntPtr pstrGroup, double rDAInCurrPersent, double rDAInCurrAbsolute);

        /// <summary>
        /// Печат на коментар към артикул в фискален касов бон
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int PrintCommentLine(IntPtr pstrLine, int iAttrib);

        /// <summary>
        /// Освобождаване, обезоценяване или запозтоняване на артикула
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int DiscountAdditionForItem(int iDAType, double rAmount);

        /// <summary>
        /// Освобождаване, обезоценяване или запоезтняване на фискалния чек
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int DiscountAdditionForReceipt(int iDAType, double rAmount);

        /// <summary>
        /// Печат на копие от последния фискален касов бон
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int PrintCopyOfLastReceipt();

        /// <summary>
        /// Печат на копие от фискален касов бон с диапазони от номер
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int PrintCopyOfReceipt(int iReceiptFrom, int iReceiptUntil);

        /// <summary>
        /// Получаване на копие от фискален касов бон с диапазони от номер
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int GetCopyOfReceipt(int iReceiptFrom, int iReceiptUntil, IntPtr pstrResult);

        /// <summary>
        /// Копие от дневна фискална лента (ДФЛ) от фискален касов апарат - за федерален режим (само за Х508, Х512 и X9K) - идентично на ДФЛ дадена от фискалния касов апарат (ФМ и КЛЕН) съгласно качествата зададени по тези критерии за това копие, за които е задейан този метод
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int CopyJournal(int iZNumber, IntPtr pstrResult);

        /// <summary>
        /// Opens the connection to the device. It takes no arguments, so port and line settings
        /// cannot be supplied through this call. Like every entry point in this class, it loads
        /// from the relative path lib\bridezo.dll with the StdCall convention. Its int result is
        /// the only report of success or failure, and callers must inspect it themselves.
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int COMConnect();

        /// <summary>
        /// Closes the connection opened by COMConnect. It takes no arguments and returns the
        /// driver's int status without change.
        /// </summary>
        [DllImport(dllName: @"lib\bridezo.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int COMDisconnect();

    }
}
