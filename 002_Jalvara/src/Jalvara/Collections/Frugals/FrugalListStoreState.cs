namespace Jalvara.Collections.Frugals;

public enum FrugalListStoreState
{
    /// <summary>
    /// Zero is the default value; the remaining values rise with store capacity.
    /// </summary>
    Success = 0,
    /// <summary>
    ///     One item store.
    /// </summary>
    SingleItemList = 1,
    /// <summary>
    ///     A short sequence of three items.
    /// </summary>
    ThreeItemList = 2,

    SixItemList = 3,
    /// <summary>
    ///     The provision of an array.
    /// </summary>
    Array = 4,
}
