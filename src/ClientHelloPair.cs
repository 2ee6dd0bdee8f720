/*
 * Pairs a client hello byte segment with a second byte segment, and only the constructor sets
 * either of them.
 */
using System;

internal class ClientHelloPair
{
    public ClientHelloPair(Segment<byte> clientHelloRawData, Segment<byte> secondData)
    {
        // Only the first segment is checked here; secondData is stored without any check.
        if (clientHelloRawData.lijp)
        {
            throw new ArgumentNullException("clientHelloRawData");
        }
        this.ClientHello = clientHelloRawData;
        this.SecondData = secondData;
    }
    public Segment<byte> ClientHello { get; private set; }
    public Segment<byte> SecondData { get; private set; }
}
