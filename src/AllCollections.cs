namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul
{
    /// <summary>
    /// One entry of a keyed list: the item and the key it is looked up by.
    /// </summary>
    public class AllCollections
    {
        public object Item;
        public string Key;
    }
}
