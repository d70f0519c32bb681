global using AlertMessage = App.Networking.Alert;
using System;
using System.Globalization;

namespace App.Networking
{
  // One alert as the "alert" packets carry it: arguments 0-5 are host, type, id, level, text and
  // time (a file time). 004 calls it AlertMessage, with its own names for the same fields.
  public class Alert
  {
    public readonly string Host;
    public readonly string Type;
    public readonly string Id;
    public readonly int Severity;
    public readonly string Message;
    public readonly DateTime Time;

    public Alert(Packet packet) {
      Host = packet.d()[0];
      Type = packet.d()[1];
      Id = packet.d()[2];
      Severity = Convert.ToInt32(packet.d()[3]);
      Message = packet.d()[4];
      Time = packet.d().Count > 5 ? DateTime.FromFileTime(long.Parse(packet.d()[5], CultureInfo.InvariantCulture)) : DateTime.Now;
    }

    public Alert(string host, string type, string id, int severity, string message) {
      Host = host;
      Type = type;
      Id = id;
      Severity = severity;
      Message = message;
      Time = DateTime.Now;
    }

    public string Node => Host;
    public string Category => Type;
    public string CounterName => Id;
    public string Target => Id;
    public int Level => Severity;
    public string Details => Message;
  }
}
