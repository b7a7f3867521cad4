/*
 * Connects to the switcher over TCP, then runs a background loop that appends incoming bytes to a
 * shared buffer, cuts complete frames out of it and raises events for them. Every frame is
 * [EB][A6][type][len low][len high][payload][CRC low][CRC high], where len counts payload plus CRC
 * and the CRC-16/Modbus covers everything before it. Type 0 carries UTF-8 JSON, which is raised as
 * raw text and as a parsed GoStreamMessage, while any other type is raised as binary. Sends go
 * through the same framing and a one-slot semaphore, so frames from concurrent callers never
 * interleave on the stream.
 */
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace PelbeVel
{
    /// <summary>
    /// TCP kliens a GoStream JSON üzenetek küldésére és fogadására.
    /// </summary>
    public class GoStreamClient : IDisposable
    {
        


        /// <summary>
        /// Each ConnectAsync call replaces the client, stream and token source, so the fields
        /// describe only the latest connection.
        /// </summary>
        private TcpClient? tcpClient;
        private NetworkStream? stream;
        /// <summary>
        /// Cleared by Disconnect before cancelling, so the receive loop's finally block can tell a
        /// local shutdown from a remote one.
        /// </summary>
        private bool connected = false;
        private CancellationTokenSource? receiveCts;
        /// <summary>
        /// Held across each whole-frame write so that two frames cannot be mixed on the stream.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

        // Protokoll
        private const byte HEAD1 = 0xEB;
        private const byte HEAD2 = 0xA6;
        /// <summary>
        /// Frames with this type byte are parsed as JSON; every other type goes to BinaryReceived.
        /// </summary>
        private const byte ProType = 0; // .JSON adatok

        // Megmaradt adat és pozíció
        private readonly List<byte> receiveBuffer = new();

        /// <summary>
        /// Visszaadja, hogy a kliens csatlakozva van-e.
        /// </summary>
        public bool IsConnected => connected;

        // Események
        public event Action<string>? JsonReceived;
        /// <summary>
        /// Raised only when the JSON parses into a message; JsonReceived fires first, even for text
        /// that does not parse.
        /// </summary>
        public event Action<GoStreamMessage>? MessageReceived;
        /// <summary>Bináris válasz PNG blobok esetén (pl. 0x09 recall).
        /// Protocol byte + data (a header utáni tartalom CRC nélkül).</summary>
        public event Action<byte, byte[]>? BinaryReceived;
        public event Action? Disconnected;

        /// <summary>
        /// Aszinkron csatlakozás a GoStreamhez.
        /// </summary>
        public async Task<bool> ConnectAsync(string ip, int port = DeviceDiscovery.ControlPort)
        {
            // Any connect error, such as an unresolvable host or a refused port, ends in a false
            // result rather than an exception.
            try
            {
                tcpClient = new TcpClient();
                var connectTask = tcpClient.ConnectAsync(ip, port);
                var timeoutTask = Task.Delay(2000); // 2 másodperces timeout

                // If the 2000 ms delay finishes first, the method returns false without starting
                // the receive loop.
                if (await Task.WhenAny(connectTask, timeoutTask) == connectTask)
                {
                    stream = tcpClient.GetStream();
                    connected = true;
                    receiveCts = new CancellationTokenSource();
                    // The loop runs on the thread pool and is not awaited; it stops on
                    // cancellation, a zero-length read or a read error.
                    _ = Task.Run(() => ReceiveDataAsync(receiveCts.Token));
                    Console.WriteLine($"Kapcsolódva a GoStreamhez: {ip}:{port}");
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Csatlakozás bontása.
        /// </summary>
        public void Disconnect()
        {
            // Cleared before closing the stream, so the failing read in the receive loop does not
            // raise Disconnected a second time.
            connected = false;
            try
            {
                receiveCts?.Cancel();
                stream?.Close();
                tcpClient?.Close();
            }
            catch { /* ignored */ }
            // Raised on every call, including when already disconnected or when called from
            // Dispose.
            Disconnected?.Invoke();
        }

        /// <summary>
        /// Folytonos aszinkron adatfogadás.
        /// </summary>
        private async Task ReceiveDataAsync(CancellationToken token)
        {
            byte[] buffer = new byte[1024];
            try
            {
                // Reads up to 1024 bytes at a time, so one frame may arrive over several reads and
                // one read may hold several frames.
                while (connected && !token.IsCancellationRequested)
                {
                    // Bejövő csomag fogadása
                    var bytesRead = await stream!.ReadAsync(buffer.AsMemory(0, buffer.Length), token);
                    // A zero-byte read means the peer closed the connection.
                    if (bytesRead <= 0)
                        break;

                    lock (receiveBuffer)
                    {
                        receiveBuffer.AddRange(buffer.Take(bytesRead));
                    }

                    ProcessBufferedData();
                }
            }
            catch (OperationCanceledException)
            {
                // Leállítva – nem fogunk semmit tenni
            }
            catch (Exception)
            {
            }
            finally
            {
                // Only true when the loop ended without Disconnect, so a remote close or read
                // error raises Disconnected exactly once.
                if (connected)
                {
                    connected = false;
                    Disconnected?.Invoke();
                }
            }
        }

        /// <summary>
        /// Az aktuális receiveBuffer-ben tárolt adatok feldolgozása.
        /// Keresi a fejlécet, és ha egy teljes csomag elérhető, akkor feldolgozza.
        /// </summary>
        private void ProcessBufferedData()
        {
            // The lock is held while packets are handled, so JsonReceived, MessageReceived and
            // BinaryReceived handlers run inside it and should not block.
            lock (receiveBuffer)
            {
                while (true)
                {
                    // Ha kevesebb, mint 5 bájt van a pufferben, nem lehet teljes csomag
                    if (receiveBuffer.Count < 5)
                        break;

                    // Keresünk egy fejlécet: EB, A6, PackType, Length1, Length2
                    if (receiveBuffer.Count >= 5 &&
                        receiveBuffer[0] == HEAD1 &&
                        receiveBuffer[1] == HEAD2)
                    {
                        // A hossz a 3. és 4. bájtból (Length1, Length2)
                        ushort dataLength = (ushort)(receiveBuffer[3] | (receiveBuffer[4] << 8));
                        // Example: length bytes 0x05, 0x00 give dataLength 5 and a frame of 10
                        // bytes, which is a 3-byte payload plus 2 CRC bytes.
                        int totalPacketSize = 5 + dataLength; // 5 = fejléc, dataLength = data rész hossza

                        // Ha a puffer elég hosszú, kibontjuk a csomagot
                        if (receiveBuffer.Count >= totalPacketSize)
                        {
                            // The span points straight into the list's storage, so the packet must
                            // be fully handled before RemoveRange shifts the remaining bytes.
                            Span<byte> packet = CollectionsMarshal.AsSpan(receiveBuffer).Slice(0, totalPacketSize);
                            ProcessPacket(packet);
                            // If a frame fails the CRC check, it is still removed here, so corrupt
                            // frames are dropped whole rather than rescanned.
                            receiveBuffer.RemoveRange(0, totalPacketSize);
                        }
                        else
                        {
                            // Még nincs teljes csomag a pufferben, kilépünk és várunk további adatokra
                            break;
                        }
                    }
                    else
                    {
                        // Nem fejléccel kezdődik, eltávolítjuk az első bájtot (hiba a csomagban)
                        receiveBuffer.RemoveAt(0);
                    }
                }
            }
        }

        /// <summary>
        /// Egy teljes csomag feldolgozása (fejléc, adat hossz, CRC ellenőrzése és JSON adat kibontása).
        /// </summary>
        private bool ProcessPacket(ReadOnlySpan<byte> packet)
        {
            try
            {
                if (packet.Length < 5)
                    return false;

                if (packet[0] != HEAD1 || packet[1] != HEAD2)
                    return false;

                // Length is read again so that this method also rejects a span whose size
                // disagrees with its header.
                ushort dataLength = BitConverter.ToUInt16(packet.Slice(3, 2));
                if (dataLength + 5 != packet.Length)
                    return false;

                ushort receivedCrc = BitConverter.ToUInt16(packet.Slice(packet.Length - 2, 2));
                // The CRC covers the header and payload, which is everything except the last two
                // bytes.
                ushort computedCrc = Crc16Modbus(packet.Slice(0, packet.Length - 2));
                if (receivedCrc != computedCrc)
                {
                    return false;
                }

                // dataLength tartalmazza: 2 bájt CRC + payload
                if (dataLength < 2)
                    return false;
                // Payload excludes the header and the trailing CRC; a dataLength of exactly 2
                // gives an empty payload.
                var payload = packet.Slice(5, dataLength - 2);
                if (packet[2] != ProType)
                {
                    // Bináris / PNG blob válasz (pl. UI recall)
                    BinaryReceived?.Invoke(packet[2], payload.ToArray());
                    return true;
                }
                // Trailing zero bytes are trimmed from the text before it is parsed.
                string jsonText = Encoding.UTF8.GetString(payload).TrimEnd('\0');

                // JSON szövegként visszaadjuk
                JsonReceived?.Invoke(jsonText);

                try
                {
                    // Parse errors are swallowed, so malformed JSON reaches only JsonReceived
                    // listeners.
                    var message = JsonSerializer.Deserialize<GoStreamMessage>(jsonText, AppJsonContext.Default.GoStreamMessage);
                    if (message != null)
                    {
                        MessageReceived?.Invoke(message);
                    }
                }
                catch (Exception)
                {
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// CRC-16/Modbus számítása.
        /// </summary>
        internal static ushort Crc16Modbus(ReadOnlySpan<byte> data)
        {
            // CRC-16/Modbus: start value 0xFFFF, reflected polynomial 0xA001, bits taken least
            // significant first, no final XOR.
            ushort crc = 0xFFFF;
            for (int i = 0; i < data.Length; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                {
                    bool lsb = (crc & 0x0001) != 0;
                    crc >>= 1;
                    if (lsb)
                        crc ^= 0xA001;
                }
            }
            return crc;
        }

        /// <summary>
        /// Aszinkron JSON küldés a GoStreamnek.
        /// </summary>
        public async Task SendJsonAsync(string jsonText)
        {
            try
            {
                // A send while disconnected is silently dropped, with no exception and no
                // indication to the caller.
                if (!connected)
                    return;

                // Windows line endings become LF and outer whitespace is removed before the text
                // is encoded and checked.
                var normalizedJson = jsonText.Replace("\r\n", "\n").Trim();
                HardwareSwitchDetector.ObserveOutgoing(normalizedJson);
                byte[] dataBytes = Encoding.UTF8.GetBytes(normalizedJson);
                byte[] packet = PackData(dataBytes);

                // The value from BeginSend is handed back to EndSend; if the write throws, EndSend
                // is skipped and the error is swallowed.
                long diag = StillsDiagnostics.BeginSend(normalizedJson);
                await _sendLock.WaitAsync();
                try
                {
                    // The write uses no cancellation token, so a stalled socket keeps the lock
                    // until the write completes or fails.
                    await stream!.WriteAsync(packet.AsMemory(0, packet.Length), CancellationToken.None);
                }
                finally { _sendLock.Release(); }
                StillsDiagnostics.EndSend(diag, normalizedJson);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Bináris csomag küldése (tetszőleges protocol byte-tal, pl. 0x09 recall header).
        /// A `data` payload bájtjai kerülnek a CRC elé.
        /// </summary>
        public async Task<bool> SendBinaryAsync(byte type, ReadOnlyMemory<byte> data, CancellationToken ct = default)
        {
            // The frame is built before the lock is taken, so only the write itself is serialized.
            if (!connected) return false;
            byte[] packet = PackData(data.Span, type);
            try
            {
                await _sendLock.WaitAsync(ct);
                try { await stream!.WriteAsync(packet.AsMemory(0, packet.Length), ct); }
                finally { _sendLock.Release(); }
                return true;
            }
            catch (OperationCanceledException) { throw; }
            catch { return false; }
        }

        private static byte[] PackData(byte[] data)
            => PackData(data, ProType);

        /// <summary>
        /// Protokoll keretbe csomagol: [HEAD1][HEAD2][Type][Len_L][Len_H][Payload][CRC_L][CRC_H].
        /// Len = payload és CRC összes bájt száma (minimum 2).
        /// </summary>
        internal static byte[] PackData(ReadOnlySpan<byte> data, byte type)
        {
            // Example: a 3-byte payload gives a 10-byte frame and a length field of 5.
            int totalLength = data.Length + 7; // 5 fejléc + payload + 2 CRC
            byte[] packet = new byte[totalLength];

            packet[0] = HEAD1;
            packet[1] = HEAD2;
            packet[2] = type;
            BitConverter.GetBytes((ushort)(totalLength - 5)).CopyTo(packet, 3);

            data.CopyTo(packet.AsSpan(5));

            // The CRC is computed over the header and payload only, after the length and type are
            // already in place.
            ushort crc = Crc16Modbus(packet.AsSpan(0, totalLength - 2));
            BitConverter.GetBytes(crc).CopyTo(packet, totalLength - 2);
            return packet;
        }

        /// <summary>
        /// Erőforrások felszabadítása.
        /// </summary>
        public void Dispose()
        {
            // Disposing also raises Disconnected through Disconnect.
            Disconnect();
            GC.SuppressFinalize(this);
        }
    }
}
