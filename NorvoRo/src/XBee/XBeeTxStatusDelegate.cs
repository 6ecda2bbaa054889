/*
 * Declares the handler signature for transmit-status events, which receive an
 * XBeeTxStatusEventArgs.
 */
namespace NorvoRo.XBee
{
    public delegate void XBeeTxStatusDelegate(object sender, XBeeTxStatusEventArgs args);
}
