// Stand-in for the commercial Xceed FTP library: only the members part 003 calls. The FTP work is
// handed on to FluentFTP; Connect only checks that the end point accepts a TCP connection, Login opens the session.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using FluentFTP;
using FluentFTP.Exceptions;

namespace Xceed.Ftp
{
    /// <summary>
    /// Keeps the license key the caller sets; the stand-in checks no key.
    /// </summary>
    public static class Licenser
    {
        public static string LicenseKey { get; set; }
    }

    public class FtpException : Exception
    {
        public FtpException(string message, Exception innerException = null) : base(message, innerException) { }
    }

    /// <summary>The server cannot be reached or the connection broke.</summary>
    public class FtpIOException : FtpException
    {
        public FtpIOException(string message, Exception innerException = null) : base(message, innerException) { }
    }

    /// <summary>The server refused a command.</summary>
    public class FtpReplyException : FtpException
    {
        public FtpReplyException(string message, Exception innerException = null) : base(message, innerException) { }
    }

    /// <summary>The call does not fit the client's state, e.g. a transfer before Login.</summary>
    public class FtpInvalidStateException : FtpException
    {
        public FtpInvalidStateException(string message) : base(message) { }
    }

    /// <summary>The server did not answer in time.</summary>
    public class FtpTimeoutException : FtpException
    {
        public FtpTimeoutException(string message, Exception innerException = null) : base(message, innerException) { }
    }

    public class FtpItemInfo
    {
        public string Name { get; internal set; }
        public long Size { get; internal set; }
    }

    public class FtpItemInfoList : List<FtpItemInfo> { }

    public class TransferringFileEventArgs : EventArgs
    {
        public string RemoteFilename { get; internal set; }
        public string LocalFilename { get; internal set; }
    }

    public class FileTransferStatusEventArgs : EventArgs
    {
        public string RemoteFilename { get; internal set; }
        /// <summary>Percent of the current file's bytes received.</summary>
        public int BytesPercent { get; internal set; }
        /// <summary>Percent of the current call's files received; a call receives one file, so this follows BytesPercent.</summary>
        public int FilesPercent { get; internal set; }
    }

    public enum MultipleFileTransferErrorAction
    {
        Skip
    }

    public class MultipleFileTransferErrorEventArgs : EventArgs
    {
        public MultipleFileTransferErrorAction Action { get; set; }
    }

    public delegate void TransferringFileEventHandler(object sender, TransferringFileEventArgs e);
    public delegate void FileTransferStatusEventHandler(object sender, FileTransferStatusEventArgs e);
    public delegate void MultipleFileTransferErrorEventHandler(object sender, MultipleFileTransferErrorEventArgs e);

    public class FtpClient
    {
        private const int Timeout = 15000;
        private IPEndPoint m_EndPoint;
        private FluentFTP.FtpClient m_Client;
        private volatile bool m_Aborted;

        /// <summary>Active mode (false): for each transfer the server connects back to this client.</summary>
        public bool PassiveTransfer { get; set; } = true;

        /// <summary>Receives the commands and replies of the session.</summary>
        public TextWriter TraceWriter { get; set; }

        public bool Connected
        {
            get { return m_Client != null && m_Client.IsConnected; }
        }

        public event TransferringFileEventHandler ReceivingFile;
        public event FileTransferStatusEventHandler FileTransferStatus;
        /// <summary>A call transfers one file, so this is never raised.</summary>
        public event MultipleFileTransferErrorEventHandler MultipleFileTransferError;

        /// <summary>
        /// Checks that the end point accepts a TCP connection; throws FtpIOException if it does not.
        /// </summary>
        public void Connect(IPEndPoint endPoint)
        {
            try
            {
                using (TcpClient probe = new TcpClient(endPoint.AddressFamily))
                {
                    IAsyncResult connecting = probe.BeginConnect(endPoint.Address, endPoint.Port, null, null);
                    if (!connecting.AsyncWaitHandle.WaitOne(Timeout))
                        throw new TimeoutException("No answer");
                    probe.EndConnect(connecting);
                }
            }
            catch (Exception ex)
            {
                throw new FtpIOException(string.Format("Connect to {0} failed: {1}", endPoint, ex.Message), ex);
            }
            m_EndPoint = endPoint;
            Trace("Connected to " + endPoint);
        }

        /// <summary>
        /// Logs in anonymously to the server given to Connect.
        /// </summary>
        public void Login()
        {
            if (m_EndPoint == null)
                throw new FtpInvalidStateException("Not connected.");
            m_Client = new FluentFTP.FtpClient(m_EndPoint.Address.ToString(), "anonymous", "anonymous", m_EndPoint.Port);
            m_Client.Config.DataConnectionType = PassiveTransfer ? FtpDataConnectionType.AutoPassive : FtpDataConnectionType.PORT;
            m_Client.Config.ConnectTimeout = Timeout;
            m_Client.Config.ReadTimeout = Timeout;
            m_Client.Config.DataConnectionConnectTimeout = Timeout;
            m_Client.Config.DataConnectionReadTimeout = Timeout;
            m_Client.LegacyLogger = (level, message) => Trace(message);
            Run(() => m_Client.Connect());
        }

        public void ChangeCurrentFolder(string folder)
        {
            Run(() => Session.SetWorkingDirectory(folder));
        }

        /// <summary>
        /// Lists the files of the current folder whose names match fileMask (wildcards * and ?).
        /// </summary>
        public FtpItemInfoList GetFolderContents(string fileMask)
        {
            Regex mask = new Regex("^" + Regex.Escape(fileMask).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
            FtpItemInfoList items = new FtpItemInfoList();
            Run(() =>
            {
                foreach (FtpListItem item in Session.GetListing(Session.GetWorkingDirectory()))
                {
                    if (item.Type == FtpObjectType.File && mask.IsMatch(item.Name))
                        items.Add(new FtpItemInfo { Name = item.Name, Size = item.Size });
                }
            });
            return items;
        }

        /// <summary>
        /// Receives one file of the current folder into localFilename, overwriting it, or appending
        /// to it when append is set.
        /// </summary>
        public void ReceiveFile(string remoteFilename, string localFilename, bool append)
        {
            FluentFTP.FtpClient session = Session;
            if (ReceivingFile != null)
                ReceivingFile(this, new TransferringFileEventArgs { RemoteFilename = remoteFilename, LocalFilename = localFilename });
            Run(() =>
            {
                ReportStatus(remoteFilename, 0);
                FtpStatus status = session.DownloadFile(localFilename, remoteFilename, append ? FtpLocalExists.Resume : FtpLocalExists.Overwrite, FtpVerify.None,
                    progress => ReportStatus(remoteFilename, progress.Progress));
                if (status == FtpStatus.Failed)
                    throw new FtpReplyException("Receiving " + remoteFilename + " failed.");
            });
        }

        /// <summary>
        /// Marks the client as aborted: the running ReceiveFile, at its next status report, and every
        /// later ReceiveFile of this client end with an FtpIOException; nothing clears the mark.
        /// </summary>
        public void Abort()
        {
            m_Aborted = true;
            Trace("Abort");
        }

        public void Disconnect()
        {
            FluentFTP.FtpClient client = m_Client;
            m_Client = null;
            m_EndPoint = null;
            if (client != null)
                Run(() => client.Dispose());
        }

        /// <summary>
        /// Raises FileTransferStatus; an aborted transfer ends here.
        /// </summary>
        private void ReportStatus(string remoteFilename, double progress)
        {
            if (m_Aborted)
                throw new OperationCanceledException("Transfer aborted.");
            int percent = (int)Math.Max(0, Math.Min(100, progress));
            if (FileTransferStatus != null)
                FileTransferStatus(this, new FileTransferStatusEventArgs { RemoteFilename = remoteFilename, BytesPercent = percent, FilesPercent = percent });
        }

        private FluentFTP.FtpClient Session
        {
            get
            {
                if (!Connected)
                    throw new FtpInvalidStateException("Not logged in.");
                return m_Client;
            }
        }

        private void Trace(string message)
        {
            TextWriter writer = TraceWriter;
            if (writer != null)
            {
                lock (writer)
                {
                    writer.WriteLine(message);
                }
            }
        }

        /// <summary>
        /// Runs an FTP call and turns its errors into the exceptions of this library.
        /// </summary>
        private static void Run(Action action)
        {
            try
            {
                action();
            }
            catch (FtpException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Exception inner = ex;
                while (inner is AggregateException || (inner.InnerException != null && inner is FluentFTP.Exceptions.FtpException && !(inner is FtpCommandException)))
                    inner = inner.InnerException;
                if (inner is FtpCommandException || inner is FtpAuthenticationException)
                    throw new FtpReplyException(inner.Message, ex);
                if (inner is TimeoutException)
                    throw new FtpTimeoutException(inner.Message, ex);
                throw new FtpIOException(inner.Message, ex);
            }
        }
    }
}
