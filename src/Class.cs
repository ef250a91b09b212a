namespace PrilaDex
{
    /// <summary>
    /// Handler for a single text message; the UDP connection that raises it is defined elsewhere.
    /// </summary>
    public delegate void UDPConnectionDelegate(string msg);

}
