// Stand-in for the phone: starts the app, prints its screen, then runs one input line at a time from
// standard input (tap [N] TEXT | type N TEXT | pick N CHOICE | check N | swipe left|right|down | back | resume | quit) and
// prints the screen after each.
using LarderApp.Host;

using var phone = Phone.Start();
Console.WriteLine(phone.Screen);
while (Console.ReadLine() is { } line && line.Trim() != "quit")
{
    try
    {
        Console.WriteLine(phone.Send(line));
    }
    catch (Exception e)
    {
        Console.WriteLine($"! {e.Message}");
    }
}
