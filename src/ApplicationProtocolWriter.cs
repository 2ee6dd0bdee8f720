/*
 * Writes the given protocol names to the byte writer as an application protocol extension, marked
 * as the client's offer.
 */
using System;

internal static class ApplicationProtocolWriter
{
	public static void WriteApplicationProtocols(global::ByteWriter packetStream, global::Segment<string> protocols)
	{
		if (packetStream == null)
		{
			throw new global::System.ArgumentNullException("packetStream");
		}
		new global::ApplicationProtocolExtension(protocols, global::ProtocolSelectionType.ClientOffer).Write(packetStream);
	}
}
