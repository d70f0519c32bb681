namespace App.Networking
{
  public static class NameNormalizer
  {
    // A value for a connection string, quoted so that ';', '=' and quotes in it stay part of it.
    public static string Escape(string value) {
      return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    // A node name as the cluster writes it.
    public static string Normalize(string name) {
      return name.Trim().ToUpperInvariant();
    }
  }
}
