// Starts one of the stand-ins for the service's peers:
//   license               the licence service (always refuses)
//   cards <cards.json>    the cards service, with the cards of a JSON file
//   updater <port>        an updater device on 127.0.0.1:<port>; each line typed is a card's code data (hex)
using System;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Ixdalin.MessageBroker.Contracts.Payloads;
using Ixdalin.Peers;
using MassTransit;

switch (args.Length > 0 ? args[0] : null)
{
    case "license":
        await RunBusAsync(new LicenseServiceStandIn());
        break;
    case "cards" when args.Length > 1:
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };
        await RunBusAsync(new CardsServiceStandIn(JsonSerializer.Deserialize<OssSoCard[]>(File.ReadAllText(args[1]), options)));
        break;
    case "updater" when args.Length > 1:
        var device = new UpdaterDevice(new IPEndPoint(IPAddress.Loopback, int.Parse(args[1])), Console.Out);
        await device.StartAsync();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (line.Trim().Length > 0)
            {
                device.PresentCard(line.Trim());
            }
        }

        await Task.Delay(-1);
        break;
    default:
        Console.Error.WriteLine("usage: Ixdalin.Peers license | cards <cards.json> | updater <port>");
        return 1;
}

return 0;

static async Task RunBusAsync(object consumer)
{
    var bus = PeerServices.CreateBus(consumer);
    await bus.StartAsync();
    Console.WriteLine("started; Ctrl+C stops");
    await Task.Delay(-1);
}
