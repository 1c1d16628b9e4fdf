// Stand-in host program, the start: plays the phone for the app on the Android stand-in. Boots the app from its
// build folder, places one nearby advertiser per NAME,ADDRESS,RSSI,HEX argument, launches the MainLauncher activity
// and runs for N seconds.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using StandIn;

int seconds = 45;
bool bluetoothOn = true;
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--seconds")
        seconds = int.Parse(args[++i]);
    else if (args[i] == "--bluetooth-off")
        bluetoothOn = false;
    else
    {
        var fields = args[i].Split(',');
        Phone.Place(fields[0], fields[1], int.Parse(fields[2]), Convert.FromHexString(fields[3]));
    }
}

var appFolder = AppContext.BaseDirectory;
Phone.Boot(appFolder, Assembly.LoadFrom(Path.Combine(appFolder, "TelveVia.App.Droid.dll")), bluetoothOn);
Thread.Sleep(TimeSpan.FromSeconds(seconds));
