// Stands in for the Sorensen supply: answers its commands on standard input and output, behind a
// socat pseudo-terminal. Arguments: [load ohms, default 10] [rated volts, default 33].
// Each command received is written to standard error.
using System.Globalization;
using System.Text;

CultureInfo inv = CultureInfo.InvariantCulture;
double load = args.Length > 0 ? double.Parse(args[0], inv) : 10;
double rated = args.Length > 1 ? double.Parse(args[1], inv) : 33;
double voltage = 0, limit = 0;
bool output = false;
var command = new StringBuilder();
int c;

while ((c = Console.Read()) >= 0)
{
    if (c != '\r')
    {
        command.Append((char)c);
        continue;
    }
    string line = command.ToString().Trim();
    command.Clear();
    Console.Error.WriteLine(line);
    string[] words = line.Split(' ', 2);
    string arg = words.Length > 1 ? words[1] : "";
    double current = output ? Math.Min(voltage / load, limit) : 0;
    string reply = words[0].ToUpperInvariant() switch
    {
        "SOUR:VOLT" => Set(() => voltage = Math.Min(double.Parse(arg, inv), rated)),
        "SOUR:CURR" => Set(() => limit = double.Parse(arg, inv)),
        "OUTP:STAT" => Set(() => output = arg == "1"),
        "*RST" => Set(() => { output = false; voltage = limit = 0; }),
        "SOUR:VOLT?" => voltage.ToString(inv),
        "SOUR:CURR?" => limit.ToString(inv),
        "MEAS:VOLT?" => (current * load).ToString(inv),
        "MEAS:CURR?" => current.ToString(inv),
        "*IDN?" => "Sorensen stand-in,XG 33-25,SN0001,1.0",
        _ => null,
    };
    if (reply != null)
        Console.Write(reply + "\r");
}

static string Set(Action apply)
{
    apply();
    return null;
}
