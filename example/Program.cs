// Example caller, doing a vending program's part: Example /dev/ttyMDB0, then an amount in yuan on a
// line pays it, "stop" stops the payment, and the end of input ends the program.
using System;
using MDBHW.V1;

var handler = new MDBHandler();
handler.ShowMsg += Console.WriteLine;
handler.PayOver += (s, e) => Console.WriteLine("PayOver");
handler.ReadyPayErro += (s, e) => Console.WriteLine("ReadyPayErro");
handler.Init(args[0]);
string line;
while ((line = Console.ReadLine()) != null)
{
    if (line.Trim() == "stop")
    {
        handler.StopPay();
    }
    else if (decimal.TryParse(line, out decimal money))
    {
        handler.ReadyPay(money);
    }
}
