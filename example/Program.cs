using System;
using System.IO.Ports;
using ELRARIO.FileTransfer;

// The library's example: sends one file, or receives files, over the serial port at PORT.
//   send PORT FILE
//   receive PORT [PREFIX]
class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 2 || (args[0] != "receive" && (args[0] != "send" || args.Length < 3)))
        {
            Console.Error.WriteLine("usage: send PORT FILE | receive PORT [PREFIX]");
            return 2;
        }

        using (SerialPort port = new SerialPort(args[1]))
        {
            port.Open();
            if (args[0] == "send")
            {
                ZmodemSender sender = new ZmodemSender(port, args[2]);
                while (sender.doTasks())
                    ;
            }
            else
            {
                ZmodemReceiver receiver = new ZmodemReceiver(port, false);
                receiver.filePrefix = (args.Length > 2) ? args[2] : "";
                while (receiver.doTasks())
                    ;
            }
        }
        return 0;
    }
}
