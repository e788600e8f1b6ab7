namespace App.Serialization
{
    /// <summary>
    /// Exceptions specific to metadata caching
    /// </summary>
    internal sealed class MetadataCacheException : DataException
    {
        /// <summary>
        /// Passes the component name and message unchanged to the base exception.
        /// </summary>
        public MetadataCacheException(string component, string message) :
            base(component, message) {}
    }
}
