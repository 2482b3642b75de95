/*
 * Managed mirrors of a native cash register library's error codes, payment types, units, device
 * states and data structures. Each enum member carries the same integer as its native constant, so
 * values cross the boundary by plain casting. A number without a member still casts, becoming an
 * unnamed enum value rather than failing. The structs use sequential layout with 8-byte packing
 * and fixed inline arrays, so their memory image matches the native one.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ElmeMex.Masaustu.Ecr;

public enum EcrHata : int
{
    Ok                    = 0,   // ECR_ERROR_NO_ERROR
    NotInitialized        = 1,   // ECR_ERROR_NOT_INITIALIZED
    Connection            = 2,   // ECR_ERROR_CONNECTION
    NullArgument          = 3,   // ECR_ERROR_NULL_VALUE_ARGUMENT
    InvalidArgument       = 4,   // ECR_ERROR_INVALID_ARGUMENT
    MessageParsing        = 5,   // ECR_ERROR_MESSAGE_PARSING_ERROR
    InvalidEcrState       = 6,   // ECR_ERROR_INVALID_ECR_STATE
    InvalidSaleState      = 7,   // ECR_ERROR_INVALID_SALE_STATE
    InvalidOperation      = 8,   // ECR_ERROR_INVALID_OPERATION
    NoPrinterPaper        = 9,   // ECR_ERROR_NO_PRINTER_PAPER
    Gmp3Pairing           = 10,  // ECR_ERROR_GMP_3_PAIRING_ERROR
    Gmp3Encryption        = 11,  // ECR_ERROR_GMP_3_ENCRYPTION_ERROR
    Gmp3Packet            = 12,  // ECR_ERROR_GMP_3_PACKET_ERROR
    Gmp3AppHash           = 13,  // ECR_ERROR_GMP_3_APPLICATION_HASH_ERROR
    ExternalPrinter       = 14,  // ECR_ERROR_EXTERNAL_PRINTER_ERROR
    ReportPrinting        = 15,  // ECR_ERROR_REPORT_PRINTING_ERROR
    PayloadSize           = 16,  // ECR_ERROR_PAYLOAD_SIZE_ERROR
    TsmConnection         = 17,  // ECR_ERROR_TSM_CONNECTION_ERROR
}

public enum EcrOdemeTipi : int
{
    CreditCard    = 0,  // ECR_PAYMENT_TYPE_CREDIT_CARD
    Cash          = 1,  // ECR_PAYMENT_TYPE_CASH
    MealCard      = 2,  // ECR_PAYMENT_TYPE_MEAL_CARD
    Credit        = 3,  // ECR_PAYMENT_TYPE_CREDIT
    NoPayment     = 4,  // ECR_PAYMENT_TYPE_NO_PAYMENT
    OpenAccount   = 5,  // ECR_PAYMENT_TYPE_OPEN_ACCOUNT
}

public enum EcrBirim : int
{
    Quantity      = 0,  // ECR_UNIT_TYPE_QUANTITY
    Gram          = 1,  // ECR_UNIT_TYPE_G
    Kilogram      = 2,  // ECR_UNIT_TYPE_KG
    Tonne         = 3,  // ECR_UNIT_TYPE_T
    Milliliter    = 4,  // ECR_UNIT_TYPE_ML
    Liter         = 5,  // ECR_UNIT_TYPE_L
    Meter         = 6,  // ECR_UNIT_TYPE_M
    Kilometer     = 7,  // ECR_UNIT_TYPE_KM
    Portion       = 8,  // ECR_UNIT_TYPE_PORTION
}

public enum EcrDurum : int
{
    Initialization             = 0,   // ECR_STATE_INITIALIZATION
    Idle                       = 1,   // ECR_STATE_IDLE
    NotUsable                  = 2,   // ECR_STATE_NOT_USABLE
    Error                      = 3,   // ECR_STATE_ERROR
    Login                      = 4,   // ECR_STATE_LOGIN
    Sale                       = 5,   // ECR_STATE_SALE
    SaleWithInvoice            = 6,   // ECR_STATE_SALE_WITH_INVOICE
    MainMenu                   = 7,   // ECR_STATE_MAIN_MENU
    Reports                    = 8,   // ECR_STATE_REPORTS
    ZReportRequired            = 9,   // ECR_STATE_Z_REPORT_REQUIRED
    PrintingMerchantSlip       = 10,  // ECR_STATE_PRINTING_MERCHANT_SLIP
    InsertedCardCheck          = 11,  // ECR_STATE_INSERTED_CARD_CHECK
    PaymentApplicationActive   = 12,  // ECR_STATE_PAYMENT_APPLICATION_ACTIVE
    SaleWithCardPaymentCanceled = 13, // ECR_STATE_SALE_WITH_CARD_PAYMENT_CANCELED
    MealcardApplicationSelection = 14, // ECR_STATE_MEALCARD_APPLICATION_SELECTION
    // The three printing/dump states below are numbered on from 14; the register stand-in
    // (stubs/Inpos) reports them with these same numbers.
    Printing                   = 15,
    PrintingPaymentReceipt     = 16,
    AwaitMemsDump              = 17,
}

/// <summary>
/// Field order and types fix the offsets. With Pack=8 they are unitPrice 0, multiplier 8,
/// discountRate 12, discountAmount 16, name 24–120, section 121 and unit 124, for 128 bytes in
/// total, so reordering or resizing any field shifts every later offset.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct EcrKalem
{
    public ulong unitPrice;
    public uint  multiplier;
    public int   discountRate;
    public ulong discountAmount;

    /// <summary>
    /// Embedded inline as 97 bytes rather than as a pointer; the managed array should be allocated
    /// at exactly that length.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 97)]
    public byte[] name;

    public byte section;
    /// <summary>
    /// Carries an EcrBirim value as a plain int.
    /// </summary>
    public int  unit; // ECR_UNIT_TYPE
}

/// <summary>
/// The five ulong fields take bytes 0–39 and itemCount takes 40–43, and the struct is padded to 48
/// bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct EcrToplam
{
    public ulong totalAmount;
    public ulong totalVat;
    public ulong amountToPay;
    public ulong cashPaymentAmount;
    public ulong creditCardPaymentAmount;
    public uint  itemCount;
}

/// <summary>
/// Three fixed arrays of eight entries: 32 bytes of uint rates, then two 64-byte ulong arrays, for
/// 160 bytes in all.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct EcrKdvVeri
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
    public uint[] vatRates;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
    public ulong[] vatAmounts;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
    public ulong[] amounts;
}

/// <summary>
/// Four uint fields, 16 bytes with no padding.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct EcrFisNo
{
    public uint receiptNo;
    public uint zNo;
    public uint eruNo;
    public uint dateTime;
}
