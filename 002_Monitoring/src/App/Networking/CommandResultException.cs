global using CommandException = App.Networking.CommandResultException;
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Networking
{

public class CommandResultException : Exception
{
  private Packet result;
  public Packet Result {
    get {
      return result;
    }
  }

  // Also used as message for exception.
  public CommandResultException(string format, params object[] args) : base(string.Format(format, args)) {
    result = new Packet(MessageType.a);
    result.A(1);
    result.d().Add(string.Format(format, args));
    result.a(true);
  }

  public CommandResultException(int code, params string[] args) : base(args.Length > 0 ? args[0] : "CommandResultException") {
    result = new Packet(MessageType.a);
    result.A(code);
    result.d().AddRange(args);
    result.a(true);
  }

  public CommandResultException(Packet packet) : base(packet.d().Count > 0 ? packet.d()[0] : "CommandResultException") {
    result = packet;
  }

  protected CommandResultException(Dictionary<string, Packet> results, string message = null) {
    var failures = new Dictionary<string, List<string>>();
    int failedCount = 0;
    foreach(var entry in results) {
      Packet packet = entry.Value;
      // Results that are null, have D() of zero or carry no fields are not counted as failures.
      if(packet == null || packet.D() == 0) continue;
      if(packet.d().Count == 0) continue;
      List<string> members;
      if(!failures.TryGetValue(packet.d()[0], out members)) {
        members = new List<string>();
        failures.Add(packet.d()[0], members);
      }
      members.Add(entry.Key);
      failedCount++;
    }
    if(failures.Count > 0) {
      KeyValuePair<string, List<string>> largest;
      largest = new KeyValuePair<string, List<string>>();
      if(failures.Count == 1) largest = failures.First();
      else {
        // The summary uses the error text shared by most failing members; for ties the first seen
        // wins.
        foreach(var failure in failures) if(largest.Value == null || failure.Value.Count > largest.Value.Count) largest = failure;
      }
      string summary = largest.Key;
      // Member names are listed only when the summary error did not hit every member.
      if(largest.Value.Count < results.Count) summary = string.Format("{0}: {1}", string.Join(", ", largest.Value), summary);
      if(failures.Count > 1 && failedCount < results.Count) summary = string.Format("Failed on {0}/{1} members: {2}", failedCount, results.Count, summary);
      if(!string.IsNullOrEmpty(message)) message = string.Format("{0}: {1}", message, summary);
      else message = summary;
    }
    // With no failures and no message the text falls back to "Command failed"; the result code is
    // always 1.
    if(string.IsNullOrEmpty(message)) message = "Command failed";
    result = new Packet(MessageType.a);
    result.A(1);
    result.d().Add(message);
    result.a(true);
  }

  public CommandResultException(ResultSet results, string message = null) : this(results.ayg(), message) {}

  public Packet A() => result;
  public Packet GetResponse() => result;
}

// The replies of a command sent to several members, by member (004's CommandJob).
public interface ResultSet
{
  Dictionary<string, Packet> ayg();
}

}
