/*
 * Stands in for the client QianDaoClient.exe, which can't be had. It only shows that it ran: it
 * appends its own full path to QianDaoClient.log beside itself and exits.
 */
using System;
using System.IO;
using System.Reflection;

internal static class Program
{
    static void Main()
    {
        string exe = Assembly.GetExecutingAssembly().Location;
        File.AppendAllText(Path.Combine(Path.GetDirectoryName(exe), "QianDaoClient.log"), exe + Environment.NewLine);
    }
}
