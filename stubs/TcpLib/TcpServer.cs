// Stand-in for the TCP server library that EchoServiceProvider derives from; no registry serves it.
// Every accepted connection gets its own clone of the provider and its own thread.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TcpLib {
  public abstract class TcpServiceProvider : ICloneable {
    public virtual object Clone() {
      return this.MemberwiseClone();
    }
    public abstract void OnAcceptConnection(ConnectionState state);
    public abstract void OnReceiveData(ConnectionState state);
    public abstract void OnDropConnection(ConnectionState state);
  }

  public class ConnectionState {
    private readonly Socket socket;
    internal bool Ended;

    internal ConnectionState(Socket socket) {
      this.socket = socket;
    }

    // Bytes waiting to be read; once the peer has closed, its end counts as 1, so that Read answers 0.
    public int AvailableData {
      get {
        this.CheckOpen();
        if (this.socket.Available > 0) {
          return this.socket.Available;
        }
        return this.socket.Poll(5000, SelectMode.SelectRead) ? Math.Max(this.socket.Available, 1) : 0;
      }
    }

    public int Read(byte[] buffer, int offset, int count) {
      this.CheckOpen();
      return this.socket.Receive(buffer, offset, count, SocketFlags.None);
    }

    // What is written to a connection whose peer has gone is dropped, as callers write where nothing catches.
    public void Write(byte[] buffer, int offset, int count) {
      if (this.Ended) {
        return;
      }
      try {
        this.socket.Send(buffer, offset, count, SocketFlags.None);
      } catch (SocketException) {
      } catch (ObjectDisposedException) {
      }
    }

    public void EndConnection() {
      lock (this) {
        if (!this.Ended) {
          this.Ended = true;
          try {
            this.socket.Shutdown(SocketShutdown.Both);
          } catch (SocketException) {
          }
          this.socket.Close();
        }
      }
    }

    private void CheckOpen() {
      if (this.Ended) {
        throw new ObjectDisposedException("ConnectionState", "The connection has ended.");
      }
    }
  }

  public class TcpServer {
    private readonly TcpServiceProvider provider;
    private readonly int port;
    private TcpListener listener;

    public TcpServer(TcpServiceProvider provider, int port) {
      this.provider = provider;
      this.port = port;
    }

    public void Start() {
      this.listener = new TcpListener(IPAddress.Any, this.port);
      this.listener.Start();
      new Thread(this.Accept) { IsBackground = true }.Start();
    }

    public void Stop() {
      this.listener.Stop();
    }

    private void Accept() {
      while (true) {
        Socket socket;
        try {
          socket = this.listener.AcceptSocket();
        } catch (Exception) {
          return;
        }
        new Thread(() => this.Serve(socket)) { IsBackground = true }.Start();
      }
    }

    // An exception from the provider ends this connection only.
    private void Serve(Socket socket) {
      TcpServiceProvider connectionProvider = (TcpServiceProvider)this.provider.Clone();
      ConnectionState state = new ConnectionState(socket);
      try {
        connectionProvider.OnAcceptConnection(state);
        while (!state.Ended) {
          if (state.AvailableData > 0) {
            connectionProvider.OnReceiveData(state);
          }
        }
      } catch (Exception) {
      } finally {
        try {
          connectionProvider.OnDropConnection(state);
        } catch (Exception) {
        }
        state.EndConnection();
      }
    }
  }
}
