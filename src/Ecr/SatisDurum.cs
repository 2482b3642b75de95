/*
 * Names the states of a sale: idle, waiting, limit reached, or an undefined or invalid item,
 * section, VAT rate or amount.
 */
namespace ElmeMex.Masaustu.Ecr
{
    public enum SatisDurum
    {
        /// <summary>
        /// Idle is 0, and each later member counts up by one.
        /// </summary>
        Idle,
        WaitingForInput,
        WaitingCancelLastItem,
        WaitingCancelSale,
        WaitingForSection,
        WaitingForCustomerId,
        WaitingForTransactionCompleted,
        LimitReachedWithLastItem,
        LimitReachedWithAddedAmount,
        UndefinedPluItem,
        InvalidSectionOfPluItem,
        InvalidVatRateOfPluItem,
        UndefinedSection,
        UndefinedVatRate,
        InvalidAmount,
        DataFinalized
    }
}
