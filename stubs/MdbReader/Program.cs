// Stand-in for the card reader: MdbReader /dev/ttyMDB0.reader tap|cancel|leave answers the bridge's
// commands on the reader end of a virtual serial port, and the customer does the action 2 s after
// each acknowledged vend request.
new MDBHW.Stubs.MdbReader(args[0], args[1]);
System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
