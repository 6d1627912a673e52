/*
 * One-byte codes for control message kinds, grouped by high nibble: handshake, request/response,
 * event, ping/pong.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ConnectivityPlane.Contracts;

public enum ControlMessageType : byte
{
    ControlHello = 0x01,
    ControlHelloAck = 0x02,
    ControlHelloReject = 0x03,
    ControlRequest = 0x10,
    ControlResponse = 0x11,
    ControlEvent = 0x20,
    ControlPing = 0x30,
    ControlPong = 0x31
}
