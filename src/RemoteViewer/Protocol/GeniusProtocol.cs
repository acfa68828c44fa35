/*
 * Runs a client session for a remote screen viewer over TCP. StartCommunication starts a thread
 * that loops in Run, stepping through the ConnectionState values: connect, run the initialize
 * handshake, log in when the server asks for it, then send the configuration request that fixes
 * screen size and color mode. Once connected, each pass of Run either sends one queued input
 * request or fetches a new frame into the shared frameData buffer. A separate background thread in
 * DecodeBufferData hands each frame to the listeners, and two semaphores make the two threads take
 * turns on frameData. Run catches every failure, disconnects and notifies listeners; for fatal
 * codes it also stops the loop.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using ZALVEBEX.DataHandling;
using ZALVEBEX.Utils;
using System.IO;
using System;
using System.Text;

namespace RemoteViewer.Protocol {
  public class GeniusProtocol {
    /// <summary>
    /// Sent in the initialize request; a server reporting a higher version makes CheckVersionNumber
    /// throw NewVersionAvailable.
    /// </summary>
    protected static ushort SUPPORTED_VERSION_NUMBER = 6;
    protected static ushort INITIALIZE_REQUEST_ID = 1;
    protected static ushort INITIALIZE_RESPONSE_ID = 0x0101;
    /// <summary>
    /// Sizes in bytes of the fixed-size handshake messages; the initialize request is 2 + 4 + 2 + 8
    /// = 16 bytes, as encoded in InitializeConnection.
    /// </summary>
    protected static int INITIALIZE_REQUEST_LENGTH = 16;
    protected static int INITIALIZE_RESPONSE_LENGTH = 16;
    protected static ushort LOGIN_REQUEST_ID = 2;
    protected static ushort LOGIN_RESPONSE_ID = 0x0102;
    protected static int LOGIN_RESPONSE_LENGTH = 4;
    /// <summary>
    /// Value of the login-mode field in the initialize response that selects LOGINREQUIRED instead
    /// of CONNECTING.
    /// </summary>
    protected static int LOGIN_REQUIRED = 1;
    protected static int LOGIN_RESPONSE_OK = 0x0000;
    protected static int LOGIN_RESPONSE_INVALID = 0x0001;
    protected static int LOGIN_RESPONSE_INSUFFICIENT_RIGHTS = 0x0002;
    protected static ushort CONFIG_REQUEST_ID = 3;
    protected static ushort CONFIG_RESPONSE_ID = 0x0103;
    /// <summary>
    /// For servers of version 4 or later the config request is four ushorts (ID, preferred width,
    /// preferred height, a fixed value) = 8 bytes. The response is ID, width, height and color
    /// mode.
    /// </summary>
    protected static int CONFIG_REQUEST_LENGTH = 8;
    protected static int CONFIG_RESPONSE_LENGTH = 8;

    // The number of previous frame's data that must be reserved
    protected static int NUM_PREV_FRAMES = 2;

    public string HostAddress;
    public int Port;
    public int ConnectTimeoutMS;
    public int RequestTimeoutMS;
    protected int screenWidth;
    public int ScreenWidth { get { return screenWidth; } }
    protected int screenHeight;
    public int ScreenHeight { get { return screenHeight; } }
    // Screen resolution preferred by client.
    public int PreferredWidth { get; set; }
    public int PreferredHeight { get; set; }
    /// <summary>
    /// Default until ConfigureConnection replaces it with the color mode the server reports.
    /// </summary>
    protected ColorMode colorMode = ColorMode.GrayScale8Bit;
    public ColorMode ColorMode { get { return colorMode; } }

    protected List<IProtocolListener> listeners;
    /// <summary>
    /// Input and refresh requests queued by caller threads and drained one per pass by Run; each
    /// access in this class is under lock(requests).
    /// </summary>
    protected Queue<Request> requests;
    /// <summary>
    /// OnTouchDown refuses to queue when this many requests are already pending, e.g. with 2
    /// pending it returns false; key events and touch-ups have no such limit.
    /// </summary>
    private const int EVENT_QUEUE_MAX = 2;
    protected Thread communicationThread;
    /// <summary>
    /// Single frame buffer sized by AllocateFrameData. The update request writes it on the
    /// communication thread and listeners read it on the decode thread, taking turns through the
    /// two semaphores.
    /// </summary>
    protected byte[] frameData;
    protected TcpClient tcpClient;
    protected ProtocolStream stream;
    /// <summary>
    /// Ends both the Run loop and the decode loop; StopCommunication and AbortConnection set it,
    /// and only StartCommunication clears it.
    /// </summary>
    protected bool isStopRequested;
    protected ushort mServerVersion;
    /// <summary>
    /// Pairs touch events: a touch down is queued only while no touch is down, and a touch up only
    /// while one is.
    /// </summary>
    protected bool isTouchDown;
    
    protected Stopwatch fpsStopwatch;
    protected int framesThisInterval;

    /// <summary>
    /// Each read divides the frames counted since the previous read (or StartFPS) by the elapsed
    /// time, then starts a new interval; e.g. 30 frames over 1.5 s gives 20. Because reading resets
    /// the count, two readers would split the frames between them. The setter ignores its value.
    /// </summary>
    public float FramesPerSecond {
      get {
        fpsStopwatch.Stop();
        float elapsedTime = fpsStopwatch.ElapsedMilliseconds / 1000f;
        fpsStopwatch.Restart();
        float fps = framesThisInterval / elapsedTime;
        framesThisInterval = 0;
        return fps;
      }
      set { ; }
    }

    public bool IsConnected()
    {
      return connectionState == ConnectionState.CONNECTED;
    }

    /// <summary>
    /// Taken from the initialize response; DoLogin writes the credentials into its request only
    /// when this is zero.
    /// </summary>
    private ulong encryptionKey;

    public enum ConnectionState {
      NOTCONNECTED = 0,
      CONNECTING,
      LOGINREQUIRED,
      LOGINFAILED,
      CONNECTED,
      DISCONNECT
    }

    /// <summary>
    /// Drives the Run loop; written on the communication thread and read by the input methods on
    /// caller threads.
    /// </summary>
    public ConnectionState connectionState;

    /// <summary>
    /// Only sets up state; nothing connects until StartCommunication. connectTimeoutMS bounds the
    /// TCP connect, and requestTimeoutMS bounds each stream read or write. The preferred size
    /// defaults to 640 x 480.
    /// </summary>
    public GeniusProtocol(string hostAddress = null, int port = 0, int requestTimeoutMS = 1000, int connectTimeoutMS = 5000) {
      listeners = new List<IProtocolListener>();
      requests = new Queue<Request>();
      communicationThread = null;
      frameData = null;
      tcpClient = null;
      stream = null;
      isStopRequested = false;
      
      HostAddress = hostAddress;
      Port = port;
      ConnectTimeoutMS = connectTimeoutMS;
      RequestTimeoutMS = requestTimeoutMS;
      connectionState = ConnectionState.NOTCONNECTED;
      PreferredWidth = 640;
      PreferredHeight = 480;
  
      fpsStopwatch = new Stopwatch();
    }

    /// <summary>
    /// Starts Run on a new thread; the semaphores and the decode thread are created later, once a
    /// connection is initialized.
    /// </summary>
    public void StartCommunication()
    {
      isStopRequested = false;
      communicationThread = new Thread(new ThreadStart(Run));
      communicationThread.Start();
    }

    /// <summary>
    /// Only sets the flag. Run notices it after its current step, which may be a blocking read of
    /// up to RequestTimeoutMS, and then disconnects.
    /// </summary>
    public void StopCommunication()
    {
      isStopRequested = true;
    }

    public void AddProtocolListener(IProtocolListener listener)
    {
      if (!listeners.Contains(listener))
      {
        listeners.Add(listener);
      }
    }

    public void RemoveProtocolListener(IProtocolListener listener)
    {
      listeners.Remove(listener);
    }

    protected void NotifyConnected()
    {
      fpsStopwatch.Start();
      // Listeners are notified from a copy, so a callback may add or remove listeners without
      // breaking the loop.
      IProtocolListener[] listenersCopy = new IProtocolListener[listeners.Count];
      listeners.CopyTo(listenersCopy);
      
      foreach(IProtocolListener listener in listenersCopy)
      {
        listener.OnConnect();
      }
    }

    protected void NotifyError(ProtocolError error, bool willThreadTerminate)
    {
      IProtocolListener[] listenersCopy = new IProtocolListener[listeners.Count];
      listeners.CopyTo(listenersCopy);
      
      foreach(IProtocolListener listener in listenersCopy)
      {
        listener.OnError(error, willThreadTerminate);
      }
    }

    protected void NotifyNewFrame(byte[] frameData)
    {
      // Frames that arrive after a stop request are dropped rather than delivered.
      if (isStopRequested) {
        return;
      }

      IProtocolListener[] listenersCopy = new IProtocolListener[listeners.Count];
      listeners.CopyTo(listenersCopy);
      
      foreach(IProtocolListener listener in listenersCopy) {
        listener.OnFrame(frameData);
      }
    }

    protected void NotifyLoginRequired()
    {
      IProtocolListener[] listenersCopy = new IProtocolListener[listeners.Count];
      listeners.CopyTo(listenersCopy);
      
      foreach(IProtocolListener listener in listenersCopy)
      {
        listener.OnLoginRequired();
      }
    }

    // Wait for the main thread to signal that the previous frame has been 
    // used. While the main thread is using the previous frame, decode the 
    // next frame data. IMPORTANT: All drawing is done in the main thread
    public Semaphore FrameAvailable;
    public Semaphore FrameComplete;
    /// <summary>
    /// Runs on its own background thread, one per connection. It waits until Run releases
    /// FrameAvailable after filling frameData, delivers the buffer, and then releases FrameComplete
    /// so Run may fetch the next frame into the same array.
    /// </summary>
    private void DecodeBufferData() {
      while (!isStopRequested) {
        FrameAvailable.WaitOne();
        NotifyNewFrame(frameData);
        FrameComplete.Release();
      }
    }

    /// <summary>
    /// Queues a RefreshRequest in any connection state; Connect and Disconnect clear the queue, so
    /// a request queued while not connected is dropped.
    /// </summary>
    public void ForceRefresh()
    {
      lock(requests) {
        requests.Enqueue(new RefreshRequest());
      }
    }

    /// <summary>
    /// Returns true only when the touch was queued: the session is connected, no touch is already
    /// down, and fewer than EVENT_QUEUE_MAX requests are pending.
    /// </summary>
    public bool OnTouchDown(int x, int y)
    {
      if (connectionState == ConnectionState.CONNECTED)
      {
        lock(requests) {
          if (!isTouchDown && requests.Count < EVENT_QUEUE_MAX)
          {
            requests.Enqueue(new TouchRequest(x, y, true));
            isTouchDown = true;
            return true;
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Returns true only when an earlier touch down was queued; a touch up with no touch down is
    /// ignored.
    /// </summary>
    public bool OnTouchUp(int x, int y)
    {
      if (connectionState == ConnectionState.CONNECTED)
      {
        lock(requests) {
          if (isTouchDown)
          {
            requests.Enqueue(new TouchRequest(x, y, false));
            isTouchDown = false;
            return true;
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Queued only while connected, and not subject to the queue limit.
    /// </summary>
    public void KeyDown(int keyCode)
    {
      if (connectionState == ConnectionState.CONNECTED)
      {
        lock(requests) {
          requests.Enqueue(new KeyboardRequest(keyCode, true));
        }
      }
    }

    public void KeyUp(int keyCode)
    {
      if (connectionState == ConnectionState.CONNECTED)
      {
        lock(requests) {
          requests.Enqueue(new KeyboardRequest(keyCode, false));
        }
      }
    }

    /// <summary>
    /// Called by Run in NOTCONNECTED. It opens the socket within ConnectTimeoutMS, wraps it in a
    /// ProtocolStream and runs the handshake. It then either logs in, asks listeners for
    /// credentials, or configures the connection and starts the decode thread. Failures surface as
    /// ProtocolException for Run to handle.
    /// </summary>
    protected void Connect()
    {
      lock(requests) {
        // Drops any requests left from an earlier session.
        requests.Clear();
      }
      
      // Connect to server
      tcpClient = new TcpClient();
      if (tcpClient == null)
      {
        throw new ProtocolException(ProtocolError.InternalError);        
      }
      
      // Larger receive buffer for frame data; NoDelay turns off Nagle batching so small input
      // packets go out at once.
      tcpClient.ReceiveBufferSize = 32768;
      tcpClient.NoDelay = true;

      Stopwatch stopwatch = new Stopwatch();
      stopwatch.Start();
      // open the TcpClient.
      try
      {
          bool keepSpinning = true;
          // connectTimer holds what is left of ConnectTimeoutMS, so each retry waits only for the
          // remainder; e.g. 5000 ms total with 3200 ms elapsed leaves 1800 ms.
          int connectTimer = ConnectTimeoutMS;
          while (keepSpinning)
          {
              // A wait handle not signalled in time is a timeout. If it is signalled but the
              // socket is not connected, the attempt failed and is retried while time remains.
              if (!tcpClient.BeginConnect(HostAddress, Port, null, null).AsyncWaitHandle.WaitOne(connectTimer, false))
              {
                  keepSpinning = false;
                  throw new ProtocolException(ProtocolError.Timeout);
              }
              if (!tcpClient.Connected)
              {
                  connectTimer = ConnectTimeoutMS - (int)stopwatch.ElapsedMilliseconds;
                  if (connectTimer > 0)
                  {
                      continue;
                  }
                  stopwatch.Stop();
                  throw new ProtocolException(ProtocolError.ConnectionError);
              }
              keepSpinning = false;                    
          }
      }
      catch (Exception e) when (!(e is ProtocolException))
      {
          // Other errors from BeginConnect, such as an unresolvable host, become ConnectionError;
          // the filter lets the ProtocolExceptions above pass through unchanged.
          stopwatch.Stop();
          throw new ProtocolException(ProtocolError.ConnectionError);        
      }
      stopwatch.Stop();

      NetworkStream networkStream;
      try {
        networkStream = tcpClient.GetStream();
      }
      catch (IOException) {
        throw new ProtocolException(ProtocolError.ConnectionError);        
      }

      if (networkStream == null)
      {
        throw new ProtocolException(ProtocolError.ConnectionError);        
      }

      stream = new ProtocolStream(networkStream, RequestTimeoutMS);
      
      InitializeConnection();
      
      if (connectionState == ConnectionState.LOGINREQUIRED) {
        // Connection settings are not negotiated yet because user interaction
        // is required. See Login() for next steps
        if (credentialsAreCached) {
          // Credentials set earlier are sent at once; on success DoLogin moves to CONNECTING, and
          // Run's CONNECTING case finishes configuration.
          DoLogin();
        }
        else {
          // Run then polls in LOGINREQUIRED until Login supplies credentials.
          NotifyLoginRequired();
        }
      }
      else {
        ConfigureConnection();
        connectionState = ConnectionState.CONNECTED;
        NotifyConnected();

        // Start the frame data decoding thread
        new Thread(DecodeBufferData) { IsBackground = true }.Start();
      }
  
      
    }

    /// <summary>
    /// Only caches the credentials; the communication thread sends them on its next LOGINREQUIRED
    /// pass.
    /// </summary>
    public void Login(string userName, string password)
    {
      SetCredentials(userName, password);
    }
    /// <summary>
    /// The request is the ID, then for user name and password each a ushort character count
    /// followed by UTF-16 little-endian bytes. E.g. user "ab" and password "xyz" give 2 + 2 + 4 + 2
    /// + 6 = 16 bytes, which matches the 6 + 2·2 + 3·2 allocation.
    /// </summary>
    protected void DoLogin()
    {
      if (!credentialsAreCached) {
        return;
      }

      ByteOrder byteOrder = ByteOrder.LittleEndian;
      DataBuffer buffer = new DataBuffer(6 + cachedUsername.Length * 2 + cachedPassword.Length * 2);
      buffer.EncodeUshort(LOGIN_REQUEST_ID, byteOrder);

      if (encryptionKey == 0) {
        UnicodeEncoding unicodeEncoding = new UnicodeEncoding();
        buffer.EncodeUshort((ushort)(cachedUsername.Length), byteOrder);
        buffer.SetBytes(unicodeEncoding.GetBytes(cachedUsername));
        buffer.EncodeUshort((ushort)(cachedPassword.Length), byteOrder);
        buffer.SetBytes(unicodeEncoding.GetBytes(cachedPassword));
      }

      if (stream == null) {
          return;
      }

      stream.WriteBytes(buffer);
      
      buffer.Reset();
      stream.ReadBytes(buffer, LOGIN_RESPONSE_LENGTH);
      // The response is four bytes: ID, then a ushort return code.
      if (buffer.DecodeUshort(byteOrder) != LOGIN_RESPONSE_ID)
      {
        throw new ProtocolException(ProtocolError.ProtocolError);        
      }      
      int returnCode = buffer.DecodeUshort(byteOrder);
      if (returnCode == LOGIN_RESPONSE_OK) {
        connectionState = ConnectionState.CONNECTING;
        // The CONNECTING case in Run will finish up the connection procedure
      }
      else if (returnCode == LOGIN_RESPONSE_INVALID) {
        // Credentials are discarded, so a retry needs new ones. CancelLogin disconnects and sets
        // the stop flag, which is why listeners are told the thread will terminate.
        ResetCredentials();
        connectionState = ConnectionState.LOGINFAILED;
        NotifyError(ProtocolError.IncorrectCredentials, true);
        CancelLogin();
      }
      else if (returnCode == LOGIN_RESPONSE_INSUFFICIENT_RIGHTS) {
        ResetCredentials();
        connectionState = ConnectionState.LOGINFAILED;
        NotifyError(ProtocolError.InsufficientRights, true);
        CancelLogin();
      }

      
    }


    /// <summary>
    /// Credential cache; DoLogin and its callers check credentialsAreCached before touching the
    /// strings, which ResetCredentials sets to null.
    /// </summary>
    private bool credentialsAreCached = false;
    private string cachedUsername = "";
    private string cachedPassword = "";
    public void ResetCredentials() {
      credentialsAreCached = false;
      cachedUsername = null;
      cachedPassword = null;
    }
    public void SetCredentials(string userName, string password) {
      credentialsAreCached = true;
      cachedUsername = userName;
      cachedPassword = password;
    }


    /// <summary>
    /// Clears pending requests, closes the socket if one is open and returns to NOTCONNECTED, so
    /// the next Run pass reconnects unless a stop was requested.
    /// </summary>
    protected void Disconnect()
    {
      lock(requests) {
        requests.Clear();
      }   

      if (tcpClient != null)
      {
        tcpClient.Close();
        tcpClient = null;
        stream = null;
      }

      connectionState = ConnectionState.NOTCONNECTED;
    }
    
    /// <summary>
    /// Sends ID, a fixed 32-bit value, the client version and eight zero bytes. It then reads the
    /// 16-byte response in order: ID, server version, status code, login mode and encryption key.
    /// </summary>
    protected void InitializeConnection()
    {
      ByteOrder byteOrder = ByteOrder.LittleEndian;

      DataBuffer buffer = new DataBuffer(INITIALIZE_REQUEST_LENGTH);
      buffer.EncodeUshort(INITIALIZE_REQUEST_ID, byteOrder);
      buffer.EncodeUint(1850709415, byteOrder);
      buffer.EncodeUshort(SUPPORTED_VERSION_NUMBER, byteOrder);
      buffer.EncodeUlong(0, byteOrder);
      stream.WriteBytes(buffer);
      
      buffer.Reset();
      stream.ReadBytes(buffer, INITIALIZE_RESPONSE_LENGTH);

      if (buffer.DecodeUshort(byteOrder) != INITIALIZE_RESPONSE_ID)
      {
        throw new ProtocolException(ProtocolError.ProtocolError);
      }
      
      mServerVersion = buffer.DecodeUshort(byteOrder);
      CheckVersionNumber(mServerVersion);
      int responseCode = buffer.DecodeUshort(byteOrder);

      // Status 0 continues. For 1, 2 and any unknown code, Run stops its loop when it catches the
      // error; for 4 it only disconnects and retries.
      switch(responseCode)
      {
        case 0:
          break;
        case 1:
          throw new ProtocolException(ProtocolError.DisabledByUser);
        case 2:
          throw new ProtocolException(ProtocolError.MaximumConnectionsExceeded);
        case 4:
          throw new ProtocolException(ProtocolError.AirPlusConnected);
        default:
          throw new ProtocolException(ProtocolError.RemoteError);
      }

      ushort loginMode = buffer.DecodeUshort(byteOrder);
      encryptionKey = buffer.DecodeUlong(byteOrder);
      if (loginMode == LOGIN_REQUIRED) {
        connectionState = ConnectionState.LOGINREQUIRED;
      }
      else {
        connectionState = ConnectionState.CONNECTING;
      }

      // A fresh pair of semaphores for each connection matches the decode thread started for that
      // connection.
      FrameAvailable = new Semaphore(0, 1); // one frame is available
      FrameComplete = new Semaphore(1, 1); // previous frame done, the next frame is new
    }

    /// <summary>
    /// Only newer servers are rejected; older ones are handled by the version branch in
    /// ConfigureConnection.
    /// </summary>
    protected void CheckVersionNumber(int version)
    {
      if (version > SUPPORTED_VERSION_NUMBER) // need to upgrade the client
      {
        throw new ProtocolException(ProtocolError.NewVersionAvailable);
      }
    }

    protected void ConfigureConnection()
    {
      ByteOrder byteOrder = ByteOrder.LittleEndian;
      DataBuffer buffer = null;
      // Servers before version 4 take the bare request ID with no preferred size.
      if (mServerVersion < 4) {
        buffer = new DataBuffer(2);
        buffer.EncodeUshort(CONFIG_REQUEST_ID, byteOrder);
        stream.WriteBytes(buffer);
      } else {
        buffer = new DataBuffer(CONFIG_REQUEST_LENGTH);
        buffer.EncodeUshort(CONFIG_REQUEST_ID, byteOrder);
        // Preferred sizes are cast to ushort, so values above 65535 wrap.
        buffer.EncodeUshort((ushort)PreferredWidth, byteOrder);
        buffer.EncodeUshort((ushort)PreferredHeight, byteOrder);
        buffer.EncodeUshort(3, byteOrder);
        stream.WriteBytes(buffer);
      }
      
      buffer = new DataBuffer(CONFIG_RESPONSE_LENGTH);
      stream.ReadBytes(buffer, CONFIG_RESPONSE_LENGTH);
      
      if (buffer.DecodeUshort(byteOrder) != CONFIG_RESPONSE_ID)
      {
        throw new ProtocolException(ProtocolError.ProtocolError);
      }
      screenWidth = buffer.DecodeUshort(byteOrder);
      screenHeight = buffer.DecodeUshort(byteOrder);
      colorMode = ColorModeUtil.ColorModeFromInt(buffer.DecodeUshort(byteOrder));
      AllocateFrameData();
    }

    protected void AllocateFrameData()
    {
      // The server's actual size and color mode decide the buffer size, e.g. 800 x 600 at 2 bytes
      // per pixel gives 960000 bytes.
      int numBytesPerFrame = screenWidth * screenHeight * ColorModeUtil.BytesPerPixel(colorMode);
      frameData = new byte[numBytesPerFrame];
    }

    /// <summary>
    /// Each pass handles one state step, so a stop request is noticed between steps. Each pass
    /// catches its own exceptions, so a failure leads to a reconnect or an exit instead of killing
    /// the thread.
    /// </summary>
    protected void Run()
    {
        // One UpdateRequest serves the whole thread, so its decompression buffer and state persist
        // across frames.
        UpdateRequest request = new UpdateRequest();
        
        while (!isStopRequested)
        {
            try {
                switch(connectionState)
                {
                    case ConnectionState.NOTCONNECTED:
                            Connect();
                            // If login is still pending, the size is not yet known here; the
                            // CONNECTING case sets up the request again after configuring.
                            SetupUpdateOrRefreshRequest(request);
                            break;

                    case ConnectionState.LOGINREQUIRED:
                        // Polls every 100 ms until Login caches credentials.
                        if (credentialsAreCached) {
                            DoLogin();
                        }
                        else {
                            Thread.Sleep(100);
                        }
                        break;

                    case ConnectionState.LOGINFAILED:
                        CancelLogin();
                        break;

                    case ConnectionState.CONNECTING:
                            ConfigureConnection();
                            connectionState = ConnectionState.CONNECTED;
                            NotifyConnected();
                            SetupUpdateOrRefreshRequest(request);
                            StartFPS();
                            // Start the frame data decoding thread
                            new Thread(DecodeBufferData) { IsBackground = true }.Start();
                            break;
                    
                    case ConnectionState.CONNECTED:
                        // Queued requests take priority: one is sent per pass, and a frame is
                        // fetched only when the queue is empty.
                        Request next = null;
                        lock(requests) {
                            if (requests.Count > 0) {
                                next = requests.Dequeue();
                            }
                        }
                        if (next != null) {
                            // execute requests on queue
                            next.Execute(stream);
                        }
                        else {
                            // always request a refresh so that mouse movements are shown
                            // wait for the previous frame I to be available
                            FrameComplete.WaitOne();   
                            SetupUpdateOrRefreshRequest(request);
                            request.Execute(stream);
                            // Hands frameData to the decode thread; the next fetch blocks on
                            // FrameComplete until the listeners are done with it.
                            FrameAvailable.Release();
                            framesThisInterval++;
                        }
                        break;
                      
                    case ConnectionState.DISCONNECT:
                        break;
                }
            }
            catch (Exception e)
            {
                // Every failure first disconnects. The listed codes and any non-protocol exception
                // also set the stop flag through AbortConnection, so the loop ends after
                // notifying. Other codes leave NOTCONNECTED for a reconnect on the next pass.
                Disconnect();
                
                if (e is ProtocolException)
                {
                    ProtocolException pe = (ProtocolException)e;
                    if (pe.ErrorCode == ProtocolError.RemoteError ||
                        pe.ErrorCode == ProtocolError.MaximumConnectionsExceeded ||
                        pe.ErrorCode == ProtocolError.InvalidProtocolVersionNumber ||
                        pe.ErrorCode == ProtocolError.NewVersionAvailable ||
                        pe.ErrorCode == ProtocolError.DisabledByUser ||
                        pe.ErrorCode == ProtocolError.ConnectionError
                        )
                    {
                        AbortConnection();
                        Thread.Sleep(3000);
                    }
                }
                else {
                    ZALVEBEX.Utils.Trace.Debug(e.StackTrace);
                    AbortConnection();
                    Thread.Sleep(3000);
                }

                if (e is ProtocolException)
                {
                    ProtocolException pe = (ProtocolException)e;
                    // willThreadTerminate reports whether the loop is about to exit.
                    NotifyError(pe.ErrorCode, isStopRequested);
                }
                else
                {
                    NotifyError(ProtocolError.InternalError, isStopRequested);
                }
                
                if (!isStopRequested)
                {
                  // Wait a few seconds for the dialog dismiss to finish
                  Thread.Sleep(1000);
                }
            }
        }

        // Final cleanup after the loop ends for any reason.
        Disconnect();
        connectionState = ConnectionState.NOTCONNECTED;
        communicationThread = null;
    }

    /// <summary>
    /// Copies the negotiated size and color mode into the request and shares the frameData
    /// reference, so decoded pixels land directly in the buffer the listeners read.
    /// </summary>
    protected void SetupUpdateOrRefreshRequest(RefreshRequest request)
    {
      request.ScreenWidth = ScreenWidth;
      request.ScreenHeight = ScreenHeight;
      request.ColorMode = this.ColorMode;
      request.FrameData = frameData;
    }
    public void CancelLogin() {
      AbortConnection();
    }
    protected void StartFPS()
    {
      framesThisInterval = 0;
      fpsStopwatch.Start();
    }

    /// <summary>
    /// Disconnects and sets the stop flag, so Run exits after its current step; a new
    /// StartCommunication is needed to connect again.
    /// </summary>
    public void AbortConnection()
    {
      Disconnect();
      isStopRequested = true;
      communicationThread = null;
    }
  }
}
