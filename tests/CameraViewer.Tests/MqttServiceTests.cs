/*
 * Tests MqttService against a real in-process MQTTnet broker on a probed loopback port. A separate
 * client subscribed to every topic collects what arrives as topic/payload pairs. The service's
 * ConnectionStateChanged events go into a blocking queue, so a test can wait in order for each
 * true or false, up to the shared timeout. The cases cover publishing, losing and regaining a
 * broker, switching brokers, and publishing with no host configured.
 */
using System.Collections.Concurrent;
using System.Net;
using MQTTnet;
using MQTTnet.Server;
using WelbeTia.Services;

namespace WelbeTia.Tests;

// Job 10: the MQTT status dot and the motion messages go through MqttService.
public class MqttServiceTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    private static async Task<MqttServer> StartBrokerAsync(int port)
    {
        var options = new MqttServerOptionsBuilder()
            .WithDefaultEndpoint()
            .WithDefaultEndpointBoundIPAddress(IPAddress.Loopback)
            .WithDefaultEndpointBoundIPV6Address(IPAddress.None) // only the loopback port that FreePort probed
            .WithDefaultEndpointPort(port)
            .Build();
        var broker = new MqttServerFactory().CreateMqttServer(options);
        await broker.StartAsync();
        return broker;
    }

    /// <summary>
    /// The "#" filter matches every topic, so anything the service publishes ends up in Received.
    /// </summary>
    private static async Task<(IMqttClient Client, BlockingCollection<(string Topic, string Payload)> Received)> SubscribeAllAsync(int port)
    {
        var received = new BlockingCollection<(string, string)>();
        var client = new MqttClientFactory().CreateMqttClient();
        client.ApplicationMessageReceivedAsync += e =>
        {
            // The client raises this handler on its own thread, and the BlockingCollection lets
            // the test thread block on TryTake until it adds.
            received.Add((e.ApplicationMessage.Topic, e.ApplicationMessage.ConvertPayloadToString()));
            return Task.CompletedTask;
        };
        await client.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", port).Build());
        await client.SubscribeAsync(new MqttClientSubscribeOptionsBuilder().WithTopicFilter("#").Build());
        return (client, received);
    }

    private static void AwaitState(BlockingCollection<bool> states, bool expected)
    {
        // States are taken in arrival order, so a missing or extra transition shows up as a
        // timeout or a wrong value.
        Assert.True(states.TryTake(out var state, Wait), $"no connection state {expected}");
        Assert.Equal(expected, state);
    }

    // Configures the service for the broker on the port and waits until it says it is connected.
    private static BlockingCollection<bool> ConnectTo(MqttService mqtt, int port)
    {
        var states = new BlockingCollection<bool>();
        // The handler is attached before Configure so the first true cannot be raised before
        // anyone listens.
        mqtt.ConnectionStateChanged += states.Add;
        mqtt.Configure("127.0.0.1", port);
        AwaitState(states, true);
        return states;
    }

    [Fact]
    public async Task Configure_ConnectsAndPublishes_TopicAndPayloadUnchanged()
    {
        var port = TestHttpServer.FreePort();
        using var broker = await StartBrokerAsync(port);
        var (subscriber, received) = await SubscribeAllAsync(port);
        using var _ = subscriber;
        using var mqtt = new MqttService();
        ConnectTo(mqtt, port);
        // The leading slash, spaces and symbols check that neither the topic nor the payload is
        // rewritten on the way.
        await mqtt.PublishAsync("/talmevik/camera-viewer/Cam_1/sensor-triggered", "Cam 1 | change=12.5%");

        Assert.True(received.TryTake(out var message, Wait));
        Assert.Equal(("/talmevik/camera-viewer/Cam_1/sensor-triggered", "Cam 1 | change=12.5%"), message);
    }

    [Fact]
    public async Task LostBroker_RaisesFalse_AndIsReconnectedWhenItComesBack()
    {
        var port = TestHttpServer.FreePort();
        // Not in a using, because the test stops and disposes this broker partway through.
        var broker = await StartBrokerAsync(port);
        using var mqtt = new MqttService();
        var states = ConnectTo(mqtt, port);

        await broker.StopAsync();
        broker.Dispose();
        AwaitState(states, false);

        // Same port, and Configure is not called again, so the service has to reconnect by itself.
        using var restarted = await StartBrokerAsync(port);
        AwaitState(states, true);
    }

    [Fact]
    public async Task Reconfigure_MovesTheConnectionToTheNewBroker()
    {
        // Each broker binds right after its port is probed, so the second probe cannot hand out the first port.
        var firstPort = TestHttpServer.FreePort();
        using var first = await StartBrokerAsync(firstPort);
        var secondPort = TestHttpServer.FreePort();
        using var second = await StartBrokerAsync(secondPort);
        var (subscriber, received) = await SubscribeAllAsync(secondPort);
        using var _ = subscriber;
        using var mqtt = new MqttService();
        var states = ConnectTo(mqtt, firstPort);

        mqtt.Configure("127.0.0.1", secondPort);
        // Reconfiguring first reports the drop from the old broker and then the new connection, in
        // that order.
        AwaitState(states, false);
        AwaitState(states, true);
        await mqtt.PublishAsync("moved", "yes");

        Assert.True(received.TryTake(out var message, Wait));
        Assert.Equal(("moved", "yes"), message);
    }

    [Fact]
    public async Task Publish_WithoutBroker_CompletesWithoutError()
    {
        using var mqtt = new MqttService();
        // With an empty host there is no broker, yet PublishAsync must still complete without
        // throwing.
        mqtt.Configure("", 1883);
        await mqtt.PublishAsync("/talmevik/camera-viewer/cam/sensor-not-triggered", "cam");
    }
}
