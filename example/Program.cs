using System;
using ShoperParam;

// What a calling program does at its start: read its own command line, then use what it holds.
ShoperParams param = new ShoperParams();
param.GetParams(args, AppDomain.CurrentDomain.FriendlyName, AppContext.BaseDirectory);

foreach (var property in typeof(ShoperParams).GetProperties())
    Console.WriteLine($"{property.Name}: {property.GetValue(param)}");

foreach (ShoperParams.shoperDatabaseType type in Enum.GetValues<ShoperParams.shoperDatabaseType>())
    Console.WriteLine($"{type}: {param.DatabaseName(type)} | {param.ConnectionString(type)}");

Console.WriteLine($"Connection: {param.GetDBConnection().State}");
