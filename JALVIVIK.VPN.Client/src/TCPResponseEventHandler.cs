/*
 * Declares the callback signature for TCP response events, carrying TcpResponseEventArgs.
 */
namespace JALVIVIK.VPN.Client
{
	public delegate void TcpResponseEventHandler(object oObject, TcpResponseEventArgs eObject);
}
