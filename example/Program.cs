/*
 * Plays the game on the Unity stand-in from typed lines (see README): press NAME, drag DX, key T,
 * wait SECONDS, videos on|off, show. An optional first argument seeds Random.
 */
using System;

public static class Program
{
    public static void Main(string[] args)
    {
        Player.Start(args.Length > 0 ? int.Parse(args[0]) : Environment.TickCount);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            Console.WriteLine("> " + line);
            Console.Write(Player.Do(line));
        }
    }
}
