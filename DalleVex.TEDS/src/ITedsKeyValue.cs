namespace DalleVex.TEDS
{
    /// <summary>
    /// Teds key/value pair
    /// </summary>
    public interface ITedsKeyValue 
    {
        /// <summary>
        /// Key
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Value
        /// </summary>
        string Value { get; }
    }
}
