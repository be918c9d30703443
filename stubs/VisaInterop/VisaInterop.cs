// Replacement for VISA's COM interop (Ivi.Visa.Interop): real SCPI over TCP, for VISA's raw-socket
// resources TCPIP[n]::host::port::SOCKET only. Any other resource, or a connection that fails,
// throws COMException. Called members only.
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Ivi.Visa.Interop;

public interface IMessage
{
    byte TerminationCharacter { get; set; }
    bool TerminationCharacterEnabled { get; set; }
    /// <summary>
    /// Read timeout in milliseconds.
    /// </summary>
    int Timeout { get; set; }
    void Close();
}

public class ResourceManager
{
    private static readonly Regex SocketResource = new(@"^TCPIP\d*::([^:]+)::(\d+)::SOCKET$", RegexOptions.IgnoreCase);

    public IMessage Open(string resourceName)
    {
        Match match = SocketResource.Match(resourceName);
        if (!match.Success)
        {
            throw new COMException($"VISA resource '{resourceName}' is not a TCPIP socket resource.");
        }
        try
        {
            return new SocketSession(new TcpClient(match.Groups[1].Value, int.Parse(match.Groups[2].Value)));
        }
        catch (SocketException ex)
        {
            throw new COMException($"VISA resource '{resourceName}' could not be opened: {ex.Message}");
        }
    }
}

public class FormattedIO488
{
    public IMessage IO { get; set; }

    /// <summary>
    /// Sends the text, then the termination character.
    /// </summary>
    public void WriteString(string data) => ((SocketSession)IO).Write(data);

    /// <summary>
    /// Reads up to and including the termination character.
    /// </summary>
    public string ReadString() => ((SocketSession)IO).Read();
}

internal sealed class SocketSession(TcpClient client) : IMessage
{
    private readonly NetworkStream stream = client.GetStream();

    public byte TerminationCharacter { get; set; } = 0x0A;
    public bool TerminationCharacterEnabled { get; set; }
    public int Timeout { get => stream.ReadTimeout; set => stream.ReadTimeout = value; }

    public void Close() => client.Close();

    internal void Write(string data) => stream.Write(Encoding.ASCII.GetBytes(data + (char)TerminationCharacter));

    internal string Read()
    {
        var text = new StringBuilder();
        int received;
        do
        {
            received = stream.ReadByte();
            if (received < 0)
            {
                throw new IOException("The instrument closed the connection.");
            }
            text.Append((char)received);
        }
        while (received != TerminationCharacter);
        return text.ToString();
    }
}
