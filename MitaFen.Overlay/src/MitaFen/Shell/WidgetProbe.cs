// WidgetProbe: one accessor per name its callers use, each returning its own name. Generated from the call sites.

namespace MitaFen.Shell;

/// <summary>
/// Every accessor returns exactly the text of its own name, so WidgetProbe.ab() yields "ab".
/// Renaming a member changes the string its callers receive, so each name must stay spelled as its
/// callers expect.
/// </summary>
internal static class WidgetProbe
{
    /// <summary>
    /// Members are kept in ordinal order. A new entry is one more method of the same form,
    /// returning nameof of itself.
    /// </summary>
    public static string a() => nameof(a);
    public static string aa() => nameof(aa);
    public static string ab() => nameof(ab);
    public static string abf() => nameof(abf);
    public static string ac() => nameof(ac);
    public static string ad() => nameof(ad);
    public static string ae() => nameof(ae);
    public static string af() => nameof(af);
    public static string ag() => nameof(ag);
    public static string ah() => nameof(ah);
    public static string ai() => nameof(ai);
    public static string aj() => nameof(aj);
    public static string ak() => nameof(ak);
    public static string al() => nameof(al);
    public static string am() => nameof(am);
    public static string an() => nameof(an);
    public static string ao() => nameof(ao);
    public static string ap() => nameof(ap);
    public static string aq() => nameof(aq);
    public static string ar() => nameof(ar);
    public static string at() => nameof(at);
    public static string au() => nameof(au);
    public static string av() => nameof(av);
    public static string b() => nameof(b);
    public static string c() => nameof(c);
    public static string d() => nameof(d);
    public static string e() => nameof(e);
    public static string f() => nameof(f);
    public static string fm() => nameof(fm);
    public static string g() => nameof(g);
    public static string h() => nameof(h);
    public static string i() => nameof(i);
    public static string j() => nameof(j);
    public static string k() => nameof(k);
    public static string l() => nameof(l);
    public static string m() => nameof(m);
    public static string n() => nameof(n);
    public static string o() => nameof(o);
    public static string p() => nameof(p);
    public static string q() => nameof(q);
    public static string r() => nameof(r);
    public static string s() => nameof(s);
    public static string t() => nameof(t);
    public static string u() => nameof(u);
    public static string v() => nameof(v);
    public static string w() => nameof(w);
    public static string x() => nameof(x);
    public static string y() => nameof(y);
    public static string z() => nameof(z);
}
