using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net;
using Tftp.Net;

namespace DeviceCommunication.TFTP
{

    public class TFTPTransfer : INotifyPropertyChanged
    {
        #region Variables
        SimpleTCP.SimpleTcpClient tcpClient;
        private System.Net.Sockets.TcpClient client;
        private System.Net.Sockets.NetworkStream stream;
        Tftp.Net.TftpServer server;
        /// <summary>
        /// Static and reset by every constructor to the application base directory. All instances
        /// serve from the same root.
        /// </summary>
        public static string ServerDirectory;
        public event PropertyChangedEventHandler PropertyChanged;
        ObservableCollection<string> ipList;
        #endregion


        #region Properties
        public ObservableCollection<string> IPList
        {
            get { return ipList; }
            set { ipList = value; }
        }
        #endregion


        #region Methods
        


        public TFTPTransfer()
        {
            server = new TftpServer();

          

            #region New
            Type fwPolicy2Type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            #endregion

            server.OnReadRequest += new TftpServerEventHandler(server_OnReadRequest);
            server.OnWriteRequest += new TftpServerEventHandler(server_OnWriteRequest);

            Logging.Logger.Log(Logging.Logger.LogSeverity.Information, "Progress :{0}%");

            ServerDirectory = AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        ///  Accepts a write request and stores the file in the server root if it does not exist yet.
        /// </summary>
        /// <param name="transfer"></param>
        /// <param name="client"></param>
        public void server_OnWriteRequest(ITftpTransfer transfer, EndPoint client)
        {
            // Path.Combine returns the request name itself when it is rooted. The full-path prefix
            // check therefore rejects both absolute names and "..".
            string file = Path.Combine(ServerDirectory, transfer.Filename);

            //see if the target file is in the parent tree of the server root (path transversal)
            if (!Path.GetFullPath(file).StartsWith(ServerDirectory, StringComparison.InvariantCultureIgnoreCase))
            {
                CancelTransfer(transfer, TftpErrorPacket.AccessViolation);
                return;
            }

            //only accept new files. Cancel the transfer if already exists
            if (File.Exists(file))
            {
                // Existing files are never overwritten. FileMode.CreateNew also throws if the file
                // appears between this check and the open.
                CancelTransfer(transfer, TftpErrorPacket.FileAlreadyExists);
                return;
            }

            OutputTransferStatus(transfer, "Accepting write request from " + client);

            StartTransfer(transfer, new FileStream(file, FileMode.CreateNew));
        }

        /// <summary>
        /// When OnReadRequest is called it will take the file name and check if the filename is available in the root folder.
        /// If the file available it will start the transfer, otherwise it will stop the transfer. 
        /// </summary>
        /// <param name="transfer"></param>
        /// <param name="client"></param>
        public void server_OnReadRequest(ITftpTransfer transfer, EndPoint client)
        {
            // FullName resolves "..", so the prefix check below sees the real location.
            FileInfo requestedFile = new FileInfo(Path.Combine(ServerDirectory, transfer.Filename));

            //see if the requested file is in the parent tree of the server root (path transversal)
            if (!requestedFile.FullName.StartsWith(ServerDirectory, StringComparison.InvariantCultureIgnoreCase))
            {
                CancelTransfer(transfer, TftpErrorPacket.AccessViolation);
                return;
            }

            //file does not exist
            if (!requestedFile.Exists)
            {
                CancelTransfer(transfer, TftpErrorPacket.FileNotFound);
                return;
            }

            OutputTransferStatus(transfer, "Accepting request from " + client);

            //Opend the file and transferring it!

           
            

                 FileStream firmwareFile = new FileStream(requestedFile.FullName, FileMode.Open);
                StartTransfer(transfer, firmwareFile);
           

        }

        /// <summary>
        ///Transfer the file.
        /// </summary>
        /// <param name="transfer"></param>
        /// <param name="stream"></param>
        private void StartTransfer(ITftpTransfer transfer, Stream stream)
        {
            //register events
            transfer.OnProgress += new TftpProgressHandler(transfer_OnProgress);
            transfer.OnError += new TftpErrorHandler(transfer_OnError);
            transfer.OnFinished += new TftpEventHandler(transfer_OnFinished);

            //each transfer keeps its own stream, so an error closes only that one
            transfer.UserContext = stream;

            //start transfer
            transfer.Start(stream);
        }

        /// <summary>
        /// Stoping the transfer if any error occurs.
        /// </summary>
        /// <param name="transfer"></param>
        /// <param name="reason"></param>
        private void CancelTransfer(ITftpTransfer transfer, TftpErrorPacket reason)
        {
            OutputTransferStatus(transfer, "Cancelling transfer: " + reason.ErrorMessage);
            transfer.Cancel(reason);
        }

        /// <summary>
        /// when any error occurs it will inform the user.
        /// </summary>
        /// <param name="transfer"></param>
        /// <param name="error"></param>
        public  void transfer_OnError(ITftpTransfer transfer, TftpTransferError error)
        {
            OutputTransferStatus(transfer, "Error: " + error);

            // The file stream is closed here only when a transfer fails.
            if (transfer.UserContext is Stream transferStream)
            {
                transferStream.Close();
            }
        }

        /// <summary>
        /// File transfered successfully.
        /// </summary>
        /// <param name="transfer"></param>
        public void transfer_OnFinished(ITftpTransfer transfer)
        {

        }

       /// <summary>
       /// TFTP file progress.
       /// </summary>
       /// <param name="transfer"></param>
       /// <param name="progress"></param>
        public void transfer_OnProgress(ITftpTransfer transfer, TftpTransferProgress progress)
        {

        }

        private static void OutputTransferStatus(ITftpTransfer transfer, string message)
        {
        }

        public bool IsValidIp(string addr)
        {
            IPAddress ip;
            // Null or empty input is false. Anything else passes if IPAddress.TryParse accepts it,
            // including IPv6 text.
            return (!String.IsNullOrEmpty(addr) && IPAddress.TryParse(addr, out ip));
        }

        /// <summary>
        /// To enable the TFTP server and to transfer the file.
        /// </summary>
        public void TransferFileThroughTFTP()
        {
            try
            {
                // Start failures are logged and then rethrown to the caller.
                server.Start();
               
                return;
            }
            catch (Exception ex)
            {
                Logging.Logger.Log(ex, ex.Message);
                throw;
            }
        }

        #endregion
    }
}
