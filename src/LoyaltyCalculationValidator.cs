/*
 * Enumerates the ways a loyalty calculation check can fail, and separately which part of a product
 * mapping was rejected.
 */
namespace Brarovo.Front.Api.SyleLor
{
    internal enum LoyaltyValidationCode
    {
        ORDER_ID_MISMATCH,
        TOTAL_MISMATCH,
        LINE_COUNT_MISMATCH,
        LINE_ID_MISMATCH,
        PRODUCT_OR_PARENT_MISMATCH,
        AMOUNT_OR_QUANTITY_MISMATCH,
        DISCOUNT_SUM_MISMATCH
    }

    internal enum ProductMappingRejection
    {
        ProductFields,
        ModifierFields,
        ModifierMapping
    }
}
