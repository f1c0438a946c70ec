/*
 * Streams the first output of the first graphics adapter to a server over a connected UDP socket,
 * alongside text commands and an audio broadcast. ConnectTo builds and connects the client, Setup
 * checks the server address, Listen starts a background loop that reads incoming commands, and
 * SetupAudio starts audio capture. A message containing "StartSend" launches StartScreenshare,
 * which duplicates the desktop through DXGI and runs SendBitMapDX11 over and over to capture,
 * optionally halve, JPEG-encode and send each frame as a size header followed by fixed-size
 * chunks. The sharingDesktop flag is shared across these threads, and Disconnect clears it first
 * so capture and chunk sending stop before the socket closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;

using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;

using Screen = System.Windows.Forms.Screen;

using Device = SharpDX.Direct3D11.Device;
using Resource = SharpDX.DXGI.Resource;
using Rectangle = System.Drawing.Rectangle;
using Bitmap = System.Drawing.Bitmap;
using Size = System.Drawing.Size;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using BitmapData = System.Drawing.Imaging.BitmapData;
using ImageCodecInfo = System.Drawing.Imaging.ImageCodecInfo;
using Encoder = System.Drawing.Imaging.Encoder;
using ImageLockMode = System.Drawing.Imaging.ImageLockMode;
using ImageFormat = System.Drawing.Imaging.ImageFormat;
using MemoryStream = System.IO.MemoryStream;
using CALDAVO.Config;
using CALDAVO.Audio;

namespace CALDAVO
{
    /// <summary>
    /// Class UDPClient Extends UDPBase
    /// Handles sending and receiving of messages over UDP (Datagram) protocol.
    /// </summary>
    public class UDPClient : UDPBase
    {
        /// <summary>
        /// The size of a datagram
        /// Should be at most 65535 however if a full datagram is sent it will be fragmented
        /// Fragements are less secure as if one does not arrive, the whole message fails 
        /// Reducing datagram size lowers the liklihood if using unreliable protocol
        /// </summary>
        private const int SIZE = 1024; //64k is a bit much, considering that the entire msg will be less than 64k

        /// <summary>
        /// Progress counters for the image currently going out through SendStream; both are reset
        /// to zero at the start of each image, and subTotal grows by each chunk's byte count.
        /// </summary>
        protected int subTotal;
        protected int read;

        /// <summary>
        /// The audio broadcast.
        /// </summary>
        private Broadcast broadcast;

        /// <summary>
        /// The main window, locally called to disconnect
        /// </summary>
        public static MainWindow window;

        /// <summary>
        /// Used after each frame is copied to a bitmap to draw the mouse onto it; it is told
        /// whether the frame was halved.
        /// </summary>
        private Desktop desktop = new Desktop(false);

        private IXSAVIOSettings settings = IXSAVIOSettings.Instance;
        /// <summary>
        /// The DXGI and Direct3D objects below are created fresh by every StartScreenshare call and
        /// disposed by ReleaseDX11Resources when its capture loop ends.
        /// </summary>
        private Adapter adapter;
        private Device device;
        private Output output;
        private Output1 output1;
        /// <summary>
        /// textureDesc describes the CPU-readable staging texture at the sent size;
        /// smallerTextureDesc describes a full-size GPU texture with four mip levels, used only
        /// when halving.
        /// </summary>
        private Texture2DDescription textureDesc;
        private Texture2DDescription smallerTextureDesc;
        private Texture2D screenTexture;
        private Texture2D smallerScreenTexture;
        private ShaderResourceView smallerTextureView;

        /// <summary>
        /// The message
        /// </summary>
        public Message toSend = new Message();
        /// <summary>
        /// The incoming
        /// </summary>
        public Message incomingMessage = new Message();

        /// <summary>
        /// The response
        /// </summary>
        public Message response = new Message();

        /// <summary>
        /// DXGI factory used to pick adapter 0 for capture.
        /// </summary>
        Factory1 factory = new Factory1();

        int width, height;
        int bmWidth, bmHeight;
        /// <summary>
        /// A display wider than 2560 or taller than 1440 is sent at half size in both dimensions.
        /// </summary>
        private int maxWidth = 2560;
        private int maxHeight = 1440;
        bool resize;

        /// <summary>
        /// Checked by the Listen loop and by SendMessage; Disconnect clears it.
        /// </summary>
        bool _connected;
        int _portNo = 32123;
        string serverIP = "";

        /// <summary>
        /// Set when capture starts and cleared by Disconnect; it ends the capture loop, makes
        /// SendStream stop mid-image, and decides whether a lost-access restart happens.
        /// </summary>
        bool sharingDesktop;

        /// <summary>
        /// hides the default public constructor
        /// </summary>
        private UDPClient()
        {

        }
        /// <summary>
        /// Connects to.
        /// </summary>
        /// <param name="hostname">The hostname.</param>
        /// <param name="port">The port.</param>
        /// <returns>UDPClient.</returns>
        public static UDPClient ConnectTo(string hostname, int port, MainWindow window = null)
        {
            // The private constructor means this factory method is the way to get a client;
            // connecting the UDP socket sets its default remote host, so later sends need no
            // endpoint.
            UDPClient client = new UDPClient();
            client.UDP.Connect(hostname, port);
            client._connected = true;
            client._portNo = port;
            // Asks the IP layer not to fragment datagrams, so each chunk must fit a single packet
            // on the path.
            client.UDP.DontFragment = true;
            // Stored in a static field, so the most recently connected client decides which window
            // the quit handling in Listen reaches.
            UDPClient.window = window;
            return client;
        }

        /// <summary>
        /// Sends a message to the server
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns>System.String.</returns>
        public string Send(string message)
        {
            // Any send failure is swallowed, so callers get no error signal; the text is returned
            // unchanged either way, which SendMessage uses to echo what it sent.
            try
            {
                if (UDP != null)
                {
                    // ASCII encoding turns each non-ASCII character into a single substitute byte,
                    // so command text is expected to be plain ASCII.
                    byte[] msg = Encoding.ASCII.GetBytes(message);
                    // Fire-and-forget: the returned task is not awaited, so a send still in flight
                    // does not block the caller.
                    UDP.SendAsync(msg, msg.Length);
                }
            }
            catch
            {

            }
            return message;
        }

        /// <summary>
        /// Starts the screenshare.
        /// </summary>
        public void StartScreenshare()
        {
            // Runs on a background task started by Listen and blocks in its capture loop until
            // sharing stops or desktop access is lost.
            sharingDesktop = true;
            adapter = factory.GetAdapter1(0);
            device = new Device(adapter);
            output = adapter.GetOutput(0);

            output1 = output.QueryInterface<Output1>();
            // The right and bottom edges of the output's desktop bounds are taken as its width and
            // height.
            width = output.Description.DesktopBounds.Right;
            height = output.Description.DesktopBounds.Bottom;

            // Example: a 3840x2160 display exceeds the limits, so frames go out at 1920x1080; a
            // 1920x1080 display is sent at full size.
            if (width > maxWidth || height > maxHeight)
            {
                resize = true;
                bmHeight = height / 2;
                bmWidth = width / 2;
            }
            else
            {
                resize = false;
                bmHeight = height;
                bmWidth = width;
            }

            // Staging texture the CPU can map and read; it always has the size that will be sent,
            // either the full or the halved size.
            textureDesc = new Texture2DDescription
            {
                CpuAccessFlags = CpuAccessFlags.Read,
                BindFlags = BindFlags.None,
                Format = Format.B8G8R8A8_UNorm,
                Width = bmWidth,
                Height = bmHeight,
                OptionFlags = ResourceOptionFlags.None,
                MipLevels = 1,
                ArraySize = 1,
                SampleDescription = { Count = 1, Quality = 0 },
                Usage = ResourceUsage.Staging
            };

            // Full-size render target whose mip chain is generated on the GPU; mip level 1 is
            // exactly half the full size, which is how a halved frame is produced without CPU
            // scaling.
            smallerTextureDesc = new Texture2DDescription
            {
                CpuAccessFlags = CpuAccessFlags.None,
                BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
                Format = Format.B8G8R8A8_UNorm,
                Width = width,
                Height = height,
                OptionFlags = ResourceOptionFlags.GenerateMipMaps,
                MipLevels = 4,
                ArraySize = 1,
                SampleDescription = { Count = 1, Quality = 0 },
                Usage = ResourceUsage.Default
            };
            screenTexture = new Texture2D(device, textureDesc);
            smallerScreenTexture = new Texture2D(device, smallerTextureDesc);
            smallerTextureView = new ShaderResourceView(device, smallerScreenTexture);
            // Set from inside the capture task and read after the loop to choose between stopping
            // and starting over.
            bool accessLost = false;
            try
            {
                using (var duplicatedOutput = output1.DuplicateOutput(device))
                {
                    while (sharingDesktop && !accessLost)
                    {
                        // Each frame runs on a pool thread and is waited on, so only one frame is
                        // ever in progress at a time.
                        Task.Run(async () =>
                        {
                            try
                            {
                                SendBitMapDX11(duplicatedOutput);
                            }
                            catch (SharpDXException e)
                            {
                                //dxgi wait timeouts are nothing to worry about
                                if (e.ResultCode.Code != SharpDX.DXGI.ResultCode.WaitTimeout.Result.Code)
                                {
                                    // Only errors other than a timeout are traced; a timeout just
                                    // means no new frame was ready within the 1 ms wait.
                                    Trace.TraceError(e.Message);
                                    Trace.TraceError(e.StackTrace);
                                }
                                //a mode change or a desktop switch loses access: everything is made anew below
                                accessLost = e.ResultCode.Code == SharpDX.DXGI.ResultCode.AccessLost.Result.Code;
                            }
                        }).Wait();
                    }
                }
            }
            finally
            {
                // Runs however the loop ends, including when a non-DirectX exception escapes the
                // waited task, so every capture resource is disposed before any restart.
                ReleaseDX11Resources();
            }
            // After lost access, the adapter, device, textures and duplication are all rebuilt
            // from scratch by calling this method again, as long as sharing has not been turned
            // off in the meantime.
            if (accessLost && sharingDesktop)
            {
                StartScreenshare();
            }
        }

        /// <summary>
        /// Sends the bit map DX11.
        /// </summary>
        /// <param name="duplicatedOutput">The duplicated output.</param>
        private void SendBitMapDX11(OutputDuplication duplicatedOutput)
        {
            // Stays null until a frame is acquired; the loop below does not exit without one.
            Resource screenResource = null;
            SharpDX.DXGI.OutputDuplicateFrameInformation duplicateFrameInformation;

            bool gotFrame = false;

            while (!gotFrame)
            {
                //try to get frame; a failure other than a wait timeout, such as lost access, is thrown
                Result result = duplicatedOutput.TryAcquireNextFrame(1, out duplicateFrameInformation, out screenResource);
                if (result.Code != SharpDX.DXGI.ResultCode.WaitTimeout.Result.Code)
                {
                    result.CheckError();
                }
                gotFrame = result.Success;
            }

            if (resize)
            {
                // The captured frame goes into mip level 0 of the full-size texture; GenerateMips
                // then fills level 1 at half size, and only that level is copied into the staging
                // texture.
                using (Texture2D screenTexture2D = screenResource.QueryInterface<Texture2D>())
                {
                    device.ImmediateContext.CopySubresourceRegion(screenTexture2D, 0, null, smallerScreenTexture, 0, 0, 0, 0);
                }

                device.ImmediateContext.GenerateMips(smallerTextureView);
                device.ImmediateContext.CopySubresourceRegion(smallerScreenTexture, 1, null, screenTexture, 0, 0, 0, 0);
            }
            else
            {
                //copy resource into memory that can be accessed by the CPU
                using (var screenTexture2D = screenResource.QueryInterface<Texture2D>())
                {
                    // Same size and format, so the whole resource is copied in one call.
                    device.ImmediateContext.CopyResource(screenTexture2D, screenTexture);
                }

            }
            //get the desktop capture texture
            var mapSource = device.ImmediateContext.MapSubresource(screenTexture, 0, MapMode.Read, SharpDX.Direct3D11.MapFlags.None);

            //create a bitmap using the desired dimensions
            using (var bitmap = new Bitmap(bmWidth, bmHeight, PixelFormat.Format32bppArgb))
            {
                //copy pixels from screen capture texture to gdi bitmap
                var mapDest = bitmap.LockBits(new Rectangle(0, 0, bmWidth, bmHeight), ImageLockMode.WriteOnly, bitmap.PixelFormat);
                var sourcePtr = mapSource.DataPointer;
                var destPtr = mapDest.Scan0;
                // The GPU row pitch and the bitmap stride can both be wider than the pixel data,
                // so each row copies only bmWidth * 4 bytes and then steps each pointer by its own
                // row length.
                for (int y = 0; y < bmHeight; y++)
                {
                    // Copy a single line 
                    Utilities.CopyMemory(destPtr, sourcePtr, bmWidth * 4);

                    // Advance pointers
                    sourcePtr = IntPtr.Add(sourcePtr, mapSource.RowPitch);
                    destPtr = IntPtr.Add(destPtr, mapDest.Stride);
                }

                // Release source and dest locks
                bitmap.UnlockBits(mapDest);
                // Unmapped only after all rows are copied, since the source pointer is valid only
                // while the texture is mapped.
                device.ImmediateContext.UnmapSubresource(screenTexture, 0);
                desktop.DrawMouseOverDesktopBitmap(bitmap, resize);

                using (var stream = new MemoryStream())
                {
                    var imageEncoder = GetEncoder(ImageFormat.Jpeg);
                    var imageEncoderParameters = new System.Drawing.Imaging.EncoderParameters(1);

                    // The setting is inverted into JPEG quality: a compression level of 25 gives
                    // quality 75, and 0 gives quality 100.
                    var imageParameter = new System.Drawing.Imaging.EncoderParameter(
                        System.Drawing.Imaging.Encoder.Quality,
                        100L - settings.JPGCompressionLevel);
                    imageEncoderParameters.Param[0] = imageParameter;

                    Console.WriteLine($"Sending Unresized Image : Height: {bitmap.Height} Width : {bitmap.Width}");
                    // Encoding into memory first gives the exact byte count needed for the size
                    // header.
                    bitmap.Save(stream, imageEncoder, imageEncoderParameters);

                    //send Size header
                    Send("Size|" + stream.Length);

                    //send image buffer
                    SendStream(stream);
                }
            }
            // The frame must be released before the next TryAcquireNextFrame on this duplication
            // can return a new one.
            screenResource.Dispose();
            duplicatedOutput.ReleaseFrame();
        }

        /// <summary>
        /// Releases the DX11 resources.
        /// </summary>
        private void ReleaseDX11Resources()
        {
            // Disposes every object created in StartScreenshare; it assumes all of them were
            // created before the capture loop began.
            adapter.Dispose();
            screenTexture.Dispose();
            smallerTextureView.Dispose();
            smallerScreenTexture.Dispose();
            device.Dispose();
            output.Dispose();
            output1.Dispose();
        }

        /// <summary>
        /// Gets the encoder.
        /// </summary>
        /// <param name="format">The format.</param>
        /// <returns>ImageCodecInfo.</returns>
        private ImageCodecInfo GetEncoder(ImageFormat format)
        {
            // Returns the installed encoder whose format id matches, or null if no encoder
            // matches.
            foreach (ImageCodecInfo codec in ImageCodecInfo.GetImageEncoders())
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            return null;
        }

        /// <summary>
        /// Sends the stream.
        /// </summary>
        /// <param name="stream">The stream.</param>
        private void SendStream(MemoryStream stream)
        {
            //reset
            subTotal = 0;
            // Splits the encoded image into datagrams of at most 1024 bytes; a 150,000-byte image
            // goes out as 146 full chunks and one of 496 bytes.
            read = 0;

            //send
            byte[] buffer = new byte[SIZE];

            //record start of stream
            stream.Position = 0;

            //send until end of stream is reached
            while (stream.Position < stream.Length)
            {
                read = stream.Read(buffer, 0, SIZE);

                // A short read happens only on the last chunk, so the buffer is shrunk to send
                // exactly the remaining bytes; the stream is then at its end and the loop
                // finishes.
                if (read < SIZE && read != 0)
                {
                    //full buffer wasn't filled
                    Array.Resize(ref buffer, read);
                }

                // Checked before every chunk so a Disconnect stops an image partway through
                // instead of sending the rest.
                if (!sharingDesktop)
                {
                    break;
                }

                // Sent synchronously, so chunks leave in order on this socket.
                UDP.Send(buffer, buffer.Length);
                subTotal += read;
            }
            // Closes the stream passed in; callers must not use it afterwards.
            stream.Close();

        }

        /// <summary>
        /// Sends the message.
        /// </summary>
        public void SendMessage()
        {
            // Only a null message is refused here; an empty string still gets sent.
            if (toSend.Content == null)
            {
                System.Windows.Forms.MessageBox.Show("Unable to send as no message provided");
                return;
            }

            if (!IsConnected())
            {
                System.Windows.Forms.MessageBox.Show("Unable to send message as not currently connected to a server");
                return;
            }

            // response carries the sent text back with a prefix.
            response.Content = "Message Sent: " + Send(toSend.Content);
        }

        /// <summary>
        /// Splits the specified item.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns>System.String[].</returns>
        public string[] Split(string item)
        {
            // Either separator splits, and empty pieces are dropped: "pin|ok" gives ["pin", "ok"],
            // and "a||b" gives ["a", "b"].
            string[] separators = { "|", "~" };
            return item.Split(separators, StringSplitOptions.RemoveEmptyEntries);

        }

        /// <summary>
        /// Handshakes the success.
        /// </summary>
        /// <returns>Task&lt;System.Boolean&gt;.</returns>
        public async Task<bool> HandshakeSuccess(string pin)
        {
            // The handshake sends "pin|" plus the PIN and expects a reply whose first field
            // contains "pin" and whose second contains "ok", ignoring case.
            byte[] msg = Encoding.ASCII.GetBytes("pin|" + pin);
            UDP.Send(msg, msg.Length);

            bool result = false;

            Task handshake = Task.Run(async () =>
            {
                Received response = await Receive();
                string[] data = Split(response.Message);

                if (data[0].ToLower().Contains("pin"))
                {
                    if (data[1].ToLower().Contains("ok"))
                    {
                        result = true;
                    }
                    else
                    {
                        result = false;
                    }

                }
                else
                {
                    result = false;
                }
            });
            // Waits at most the configured ping timeout; result stays false unless a matching
            // reply was processed in time.
            if (!handshake.Wait(settings.PingTimeout))
            {
                //no answer in time: closing the socket ends the pending receive
                UDP.Close();
            }
            return result;
        }

        /// <summary>
        /// Receives this instance.
        /// </summary>
        public void Listen()
        {
            // The loop runs on a pool thread and ends when _connected is cleared or a quit message
            // arrives.
            response.Content = "Listening...";

            Task.Run(async () =>
            {
                while (_connected)
                {
                    Received received = await Receive();

                    // Every received message is published through incomingMessage before being
                    // checked for commands.
                    incomingMessage.Content = received.Message;


                    // Matching is by substring, so any message containing "quit" triggers the
                    // disconnect path on the UI thread, where the window's disconnect view can be
                    // touched.
                    if (received.Message.Contains("quit"))
                    {
                        if (window != null)
                        {
                            System.Windows.Application.Current.Dispatcher.Invoke(() =>
                            {
                                window.disconnect.LblDisconnect_MouseDown(this, null);
                            });
                        }
                        break;
                    }
                    else if (received.Message.Contains("StartSend"))
                    {

                        // Screen sharing runs on its own task because StartScreenshare blocks in
                        // its capture loop, which would otherwise stop this loop from hearing
                        // "quit".
                        Task.Run(() => StartScreenshare());

                    }
                }
            });


        }

        /// <summary>
        /// Disconnects this instance.
        /// </summary>
        public void Disconnect()
        {

            // The order matters: sharing stops first, "End|Session" is sent while _connected is
            // still true (SendMessage refuses otherwise), and only then is the socket closed.
            sharingDesktop = false;
            response.Content = "Connection Closed";
            toSend.Content = "End|Session";
            SendMessage();
            _connected = false;
            UDP.Close();

            DisconnectAudio();

        }

        public void DisconnectAudio()
        {
            // broadcast is only assigned by SetupAudio, so this requires SetupAudio to have run on
            // this client.
            broadcast.StopCapturing();
        }

        public bool IsConnected()
        {
            return _connected;

        }

        /// <summary>
        /// Sets up client connection to a Server
        /// </summary>
        /// <param name="serverHostName">ip address of server</param>
        /// <returns></returns>
        public bool Setup(string serverHostName)
        {
            // Only checks the address; "404" is the value TestConnection returns when no server
            // accepted the PIN, so it counts as a failure like null or empty.
            serverIP = serverHostName;
            if (serverIP == null || serverIP == "" || serverIP == "404")
            {
                return false;
            }
            response.Content = "Connected";
            return true;
        }

        public void SetupAudio(string serverHostName, int portNo, bool saveToDisk)
        {
            // Audio goes to its own port on the same server, separate from the command and image
            // socket.
            broadcast = new Broadcast(serverHostName, portNo, saveToDisk);
            broadcast.StartCapturing();
        }
    }
}
