using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace MemoryProposte;

/// <summary>
/// Scoperta in rete locale: risponde alle richieste HTTP sulla porta companion
/// e cerca Memory con una sonda UDP in broadcast su ogni interfaccia attiva.
/// </summary>
internal sealed class Discovery : IDisposable
{
    /// <summary>
    /// UDP port where Memory listens for the probe; it answers "MEMORY:porta" with its HTTP port.
    /// </summary>
    public const int PortaDiscoveryMemory = 6789;
    public const string Sonda = "MEMORYPROPOSTE_CERCA_MEMORY";
    public const string PrefissoRisposta = "MEMORY:";

    private readonly int portaCompanion;
    private TcpListener? responder;

    public Discovery(int portaCompanion)
    {
        this.portaCompanion = portaCompanion;
    }

    /// <summary>
    /// A port already taken leaves this PC undiscoverable but does not stop the program.
    /// </summary>
    public void AvviaResponder()
    {
        try
        {
            responder = new TcpListener(IPAddress.Any, portaCompanion);
            responder.Start();
            _ = Task.Run(AscoltafnzAsync);
        }
        catch
        {
            responder = null;
        }
    }

    private async Task AscoltafnzAsync()
    {
        string corpo = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["nome"] = "MemoryProposte",
            ["versione"] = VersioneApp.Numero(),
            ["pc"] = Environment.MachineName
        });
        byte[] risposta = Encoding.UTF8.GetBytes(
            "HTTP/1.1 200 OK\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: " +
            Encoding.UTF8.GetByteCount(corpo) + "\r\nConnection: close\r\n\r\n" + corpo);
        // The loop ends when Dispose stops the listener and AcceptTcpClientAsync throws.
        while (responder != null)
        {
            try
            {
                using TcpClient cliente = await responder.AcceptTcpClientAsync();
                NetworkStream flusso = cliente.GetStream();
                // Only the request line and headers are read; the answer is the same for any path.
                await flusso.ReadAsync(new byte[4096], 0, 4096);
                await flusso.WriteAsync(risposta, 0, risposta.Length);
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch
            {
                if (responder == null) return;
            }
        }
    }

    public Task<string?> CercafnzMemoriaAsync(int timeoutSec) => TrovaMemoryAsync(timeoutSec);

    /// <summary>
    /// Returns "ip:porta" from the first answer within the timeout, or null.
    /// </summary>
    public static async Task<string?> TrovaMemoryAsync(int timeoutSec)
    {
        try
        {
            using UdpClient udp = new(new IPEndPoint(IPAddress.Any, 0)) { EnableBroadcast = true };
            byte[] sonda = Encoding.UTF8.GetBytes(Sonda);
            foreach (IPAddress broadcast in IndirizziBroadcastfnz())
            {
                try
                {
                    await udp.SendAsync(sonda, sonda.Length, new IPEndPoint(broadcast, PortaDiscoveryMemory));
                }
                catch
                {
                }
            }

            Task scadenza = Task.Delay(TimeSpan.FromSeconds(timeoutSec));
            while (true)
            {
                Task<UdpReceiveResult> ricezione = udp.ReceiveAsync();
                if (await Task.WhenAny(ricezione, scadenza) != ricezione)
                {
                    return null;
                }

                UdpReceiveResult ricevuto = await ricezione;
                string testo = Encoding.UTF8.GetString(ricevuto.Buffer).Trim();
                if (testo.StartsWith(PrefissoRisposta, StringComparison.Ordinal) &&
                    int.TryParse(testo.Substring(PrefissoRisposta.Length), out int porta))
                {
                    return ricevuto.RemoteEndPoint.Address + ":" + porta;
                }
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Broadcast address of every active IPv4 interface, loopback included; under Mono on Linux
    /// the loopback status can read Unknown, so it is taken whatever its status.
    /// </summary>
    private static List<IPAddress> IndirizziBroadcastfnz()
    {
        List<IPAddress> indirizzi = new();
        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            {
                continue;
            }

            foreach (UnicastIPAddressInformation unicast in nic.GetIPProperties().UnicastAddresses)
            {
                if (unicast.Address.AddressFamily != AddressFamily.InterNetwork || unicast.IPv4Mask == null)
                {
                    continue;
                }

                byte[] ip = unicast.Address.GetAddressBytes();
                byte[] maschera = unicast.IPv4Mask.GetAddressBytes();
                for (int i = 0; i < ip.Length; i++)
                {
                    ip[i] |= (byte)~maschera[i];
                }

                indirizzi.Add(new IPAddress(ip));
            }
        }

        return indirizzi;
    }

    public void Dispose()
    {
        TcpListener? ascoltatore = responder;
        responder = null;
        ascoltatore?.Stop();
    }
}
