// temporary debug (dates helper)
using System.Reflection;
namespace BigPimpinHost;
public partial class HostSession
{
    private void RegisterDtDebug()
    {
        Register("dtcall", a =>
        {
            var t = AppDomain.CurrentDomain.GetAssemblies().SelectMany(x => { try { return x.GetTypes(); } catch { return new Type[0]; } }).First(x => x.FullName == a[0]);
            var m = t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).First(x => x.Name == a[1] && x.GetParameters().Length == a.Length - 2);
            var ps = m.GetParameters().Select((p, i) => p.ParameterType.IsEnum ? Enum.Parse(p.ParameterType, a[i + 2]) : Convert.ChangeType(a[i + 2], p.ParameterType)).ToArray();
            Print($"{a[1]} => {m.Invoke(null, ps)}");
        });
        Register("dtfield", a =>
        {
            var t = AppDomain.CurrentDomain.GetAssemblies().SelectMany(x => { try { return x.GetTypes(); } catch { return new Type[0]; } }).First(x => x.FullName == a[0]);
            var f = t.GetField(a[1], BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            var v = f.GetValue(null);
            if (v is System.Collections.IEnumerable e && v is not string) v = string.Join(",", e.Cast<object>());
            Print($"{a[1]} = {v}");
        });
    }
}
