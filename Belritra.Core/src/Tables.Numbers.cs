namespace Belritra;

public static partial class Tables
{
    // Thousands groups lose their separators; a last group of one or two digits after a
    // grouped number is the fraction; otherwise a comma is a decimal point.
    public static string NormalizeNumber(string raw)
    {
        var r = raw.Replace('\u00A0', ' ').Replace('\u202F', ' ');
        if (Thousands.IsMatch(r))
            return new string(r.Where(char.IsNumber).ToArray());
        if (ThousandsDecimals.IsMatch(r))
        {
            var whole = new string(r.Where(char.IsNumber).ToArray());
            // "1.234,56" has two trailing digits, giving "1234.56"; "1,234" always reads as 1234.
            int frac = Enumerable.Reverse(r).TakeWhile(char.IsNumber).Count();
            return whole[..^frac] + "." + whole[^frac..];
        }
        return r.Replace(",", ".").Replace(" ", "");
    }
}
