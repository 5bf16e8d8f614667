using System.Collections.Generic;

namespace CompArgsData
{
  public static class CompArgsData
  {
    /// <summary>
    /// Reads the switches !conf, !debug, !lib_m and !supr, bare or in quotes. A switch alone turns
    /// it on; "!name=true" or "!name=false" sets it to that value. Empty words are skipped.
    /// </summary>
    public static MiscData.ExecParams ParseArgs(IEnumerable<string> args)
    {
      var res = default(MiscData.ExecParams);
      foreach (var arg in args)
      {
        var a = arg.Trim('"');
        if (a == "")
          continue;
        var name_val = a.Split(new char[] { '=' }, 2);
        var val = true;
        if (name_val.Length == 2 && !bool.TryParse(name_val[1], out val))
          throw new CannotParseBoolArgException(name_val[0], name_val[1]);
        switch (name_val[0])
        {
          case "!conf":
            res.help_conf = val;
            break;
          case "!debug":
            res.debug = val;
            break;
          case "!lib_m":
            res.lib_mode = val;
            break;
          case "!supr":
            res.SupprIO = val;
            break;
          default:
            throw new UndefinedCompArgNameException(name_val[0]);
        }
      }
      return res;
    }
  }
}
