namespace CUBE4265.Serialization
{
    /// <summary>
    /// Turns objects into byte arrays and reads them back as a given type.
    /// </summary>
    public interface ICUBEBinarySerializer
    {
        byte[] SerializeToArray(object value);

        T DeserializeFromBuffer<T>(byte[] buffer);
    }
}
