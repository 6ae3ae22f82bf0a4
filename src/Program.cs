/*
 * Runs a console relay between TCP clients and a pinpad device that PCLService exposes as bridges
 * on local ports. Startup opens the PCL service and makes sure a USB terminal is active, then
 * starts Escucha2 on a second thread for port 7077 while the main thread listens on 7070. Each
 * accepted connection is read once and cut at the first CR or LF. The text is forwarded by APcl to
 * port 1080 or 1081, or by APclCan to port 1090, and the device reply or a formatted error line is
 * sent back before the connection is closed. A '~' byte from the local machine stops whichever
 * listener received it. The two paths use separate static sockets but call the same PCLService
 * bridge functions.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace dramemex {
   /// <summary>
   /// Holds only static state and methods. Main owns the 7070 path, and Escucha2 runs the 7077 path
   /// on its own thread.
   /// </summary>
   class Program {
        /// <summary>
        /// Holds the single USB_COMPANION_INFO that activateCOM receives from getUSBDevices.
        /// clean_result_list resets it to null before each enumeration.
        /// </summary>
        private static PCLUtilities.USB_COMPANION_INFO pUsbCompanions = null;
        private static int pdwSize = 0;
        /// <summary>
        /// Holds the entry count that getUSBDevices writes through its ref parameter. activateCOM
        /// loops up to this count.
        /// </summary>
        private static int pdwEntries = 0;
        /// <summary>
        /// Holds the port name of the activated terminal, set by infoDisp when getActivatedDevice
        /// reports one.
        /// </summary>
        private static String szPort = "";
        /// <summary>
        /// Holds the socket for the current 7070 request. APcl replaces it with a new socket on
        /// every call and closes it before returning.
        /// </summary>
        private static Socket _socket = null;
        /// <summary>
        /// Holds the 7077 counterpart of _socket. Only APclCan on the Escucha2 thread touches it,
        /// so a cancel does not close the socket of a request still waiting in APcl.
        /// </summary>
        private static Socket _socket2 = null;


        //error status
        private static int b1result = -1;
        private static int b2result = -1;

        /// <summary>
        /// Sets up the device in order: open the PCL service, confirm or activate a terminal, then
        /// serve. The 7070 loop handles one connection at a time, so a request blocked in APcl for
        /// up to two minutes holds every later 7070 client.
        /// </summary>
        static void Main(string[] args) {

            int proceso = 0;
            Console.WriteLine("..:: Quarevo Mexico Copyright 2020 ::..");
            Console.WriteLine("");
            Console.WriteLine("LinkPoint V1.8.4 Windows X86 - 29 Junio 2020 ::..");
            Console.WriteLine("");

            Console.WriteLine("LinkPoint External Port 7070 ->  Internals Ports 1080/1081 |  External Port 7077 -> Internals Ports 1090 ::..");
            Console.WriteLine("");

            Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> Activando COM...", DateTime.Now));
            try {



                // OpenPCL makes up to 20 start attempts. If all of them fail, nothing listens and
                // only the reconnect hint is printed.
                if (OpenPCL()) {



                    // activateCOM runs only when infoDisp finds no already activated terminal.
                    // Either success sets proceso to 1.
                    if (infoDisp()) {

                        proceso = 1;

                    } else if (activateCOM()) {

                        proceso = 1;

                    } else {

                        proceso = 0;

                    }

                    if (proceso == 1) {

                        //inicializando thread listening puerto 7077

                        Thread hiloEscucha2 = new Thread(Escucha2);
                        // Starts the 7077 listener before the 7070 loop blocks, so cancellations
                        // can still arrive while a 7070 request waits on the device. The thread is
                        // a foreground thread, so the process keeps running while it loops, even
                        // after the main loop has ended.
                        hiloEscucha2.Start();


                        try {

                            string localIP = "";

                            // Keeps the last IPv4 address in the host's list, not the first. With
                            // two IPv4 adapters, the one listed second wins. If there is none,
                            // localIP stays empty, and IPAddress.Parse in APcl throws, which turns
                            // into "-5".
                            foreach (IPAddress ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList) {
                                // Compares the enum name text, which matches
                                // AddressFamily.InterNetwork, meaning IPv4 only. IPv6 entries are
                                // skipped.
                                if (ip.AddressFamily.ToString() == "InterNetwork") {
                                    localIP = ip.ToString();
                                }
                            }

                            Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> IP Local Es: ", DateTime.Now) + localIP);


                            // Binds port 7070 on every interface, so remote hosts can connect.
                            // Only the '~' shutdown check limits callers by origin.
                            TcpListener listener = new TcpListener(IPAddress.Any, 7070);
                            int size = 0;
                            string str = "";
                            int caracter = 0;
                            string resultado = "";
                            Socket cliente = null;
                            int quit = 0;
                            int tipo = 0;
                            // Declared outside the loop, so puerto keeps its last value between
                            // connections. A REQUEST:CAN message leaves it unchanged, but that
                            // case never reaches APcl.
                            int puerto = 1080;
                            listener.Start();
                            // Enter the listening loop. 
                            while (true) {
                                Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> Puerto 7070 en escucha....", DateTime.Now));

                                // Blocks until a client connects. AcceptSocket throws rather than
                                // returning null, so a failure here leaves the loop through the
                                // outer catch.
                                cliente = listener.AcceptSocket();


                                if (cliente != null) {
                                    Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> LinkPoint Component 7070 ligado a: ", DateTime.Now) + cliente.RemoteEndPoint);
                                    IPAddress origen = ((IPEndPoint)cliente.RemoteEndPoint).Address;

                                    // Builds a 1024-byte buffer. Only one Receive is made, so at
                                    // most 1024 bytes, and only what arrived in that single read,
                                    // are parsed.
                                    Byte[] mensajeR = Encoding.ASCII.GetBytes(new string(' ', 1024));
                                    // Zeroes the space characters just written, so unused bytes
                                    // are 0 rather than spaces.
                                    Array.Clear(mensajeR, 0, mensajeR.Length);

                                    try {
                                        // A receive failure is mapped to -1 so it shares the error
                                        // branch below.
                                        size = cliente.Receive(mensajeR);
                                    } catch (SocketException) {
                                        size = -1;
                                    }
                                    str = "";
                                    // Resets tipo per connection, because a previous TR0 or CAN
                                    // request would otherwise carry over.
                                    tipo = 0;
                                    if (size < 0) {
                                        Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> Error al recibir los datos", DateTime.Now));
                                        cliente.Close();

                                    } else if (size == 0) {
                                        cliente.Close();
                                        Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> Cliente cerro conexion", DateTime.Now));
                                    } else {
                                        // Copies bytes up to the first CR (13) or LF (10). For
                                        // "REQUEST:TR0|X\r\n" the forwarded text is
                                        // "REQUEST:TR0|X", and anything after the line break is
                                        // dropped.
                                        for (int i = 0; i < size; i++) {
                                            caracter = mensajeR[i];


                                            //parsear caracteres indeseables
                                            if (caracter == 10 || caracter == 13) {
                                                break;
                                            }

                                            // A '~' (126) ends the server only when it comes from
                                            // loopback or from this host's chosen IPv4 address.
                                            // From any other host it is copied like an ordinary
                                            // character.
                                            if (caracter == 126 && (IPAddress.IsLoopback(origen) || origen.ToString() == localIP)) {
                                                cliente.Close();
                                                quit = 1;
                                                Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> Se solicito cerrar el componente", DateTime.Now));
                                                break;
                                            } else {
                                                // Each byte becomes the char with the same code, so
                                                // bytes above 127 map one-to-one to chars rather
                                                // than being decoded as UTF-8.
                                                str = str + Convert.ToChar(mensajeR[i]).ToString();
                                            }

                                        }

                                        // Leaves the accept loop, which lets execution reach
                                        // listener.Stop and then ClosePCL.
                                        if (quit == 1) {
                                            break;
                                        }



                                        Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> Recibi: [", DateTime.Now) + str + "]\n");


                                        // Picks the bridge port. These six request kinds go to
                                        // 1080, REQUEST:CAN is refused, and any other text goes to
                                        // 1081. Because Contains is used, the markers may appear
                                        // anywhere in the line.
                                        if (str.Contains("REQUEST:BIN") || str.Contains("REQUEST:TR0") || str.Contains("REQUEST:TR1") || str.Contains("REQUEST:TQ0") || str.Contains("REQUEST:SWP") || str.Contains("REQUEST:ECO")) {
                                            puerto = 1080;
                                        
                                        }else if(str.Contains("REQUEST:CAN")) {
                                            // Cancellations are not forwarded from 7070. The -8
                                            // code becomes the message that points clients to port
                                            // 7077.
                                            tipo = -8;

                                        }else {
                                            puerto = 1081;
                                        }

                                        // Any text containing "TR0" sets tipo 1, which makes APcl
                                        // send the fixed follow-up after reading the reply.
                                        if (str.Contains("TR0")) {
                                            tipo = 1;
                                        }

                                        if (tipo == -8) {
                                            resultado = "-8";

                                        }else {
                                            //PROCESAR PCL

                                            resultado = "";

                                            // APcl returns either the device reply or a short code
                                            // string. Codes are expanded below.
                                            resultado = APcl(tipo, str, localIP, puerto);
                                        }



                                        // Any result shorter than 3 characters is treated as a
                                        // code, including a genuine device reply that short. For
                                        // example, "-7" becomes the timeout line. "-6" and the
                                        // empty string from a failed bridge match none of the
                                        // tests and become the -5 line.
                                        if (resultado.Length < 3) {
                                            if (resultado.Contains("-1")) {
                                                resultado = "RESPONSE:TR0|RESULT:-1|ERROR AL CREAR EL BRIDGE PCL";
                                            } else if (resultado.Contains("-2")) {
                                                resultado = "RESPONSE:TR0|RESULT:-2|ERROR AL ENVIAR LA PETICION";
                                            } else if (resultado.Contains("-3")) {
                                                resultado = "RESPONSE:TR0|RESULT:-3|ERROR AL RECIBIR LA RESPUESTA";
                                            } else if (resultado.Contains("-4")) {
                                                resultado = "RESPONSE:TR0|RESULT:-4|ERROR EL CLIENTE CERRO CONEXION";
                                            } else if (resultado.Contains("-7")) {
                                                resultado = "RESPONSE:TR0|RESULT:-7|ERROR TIMEOUT ENVIO/RECEPCION AL PINPAD";
                                            } else if (resultado.Contains("-8")) {
                                                resultado = "RESPONSE:TR0|RESULT:-8| MENSAJE DE CANCELACION NO SE PUEDE ENVIAR POR EL PUERTO 7070";
                                            } else {
                                                resultado = "RESPONSE:TR0|RESULT:-5|ERROR CONEXION";
                                            }
                                        }



                                        try {
                                            // The reply goes out as ASCII, so characters outside
                                            // ASCII in a UTF-8 device reply are replaced.
                                            cliente.Send(Encoding.ASCII.GetBytes(resultado));
                                        } catch (SocketException) {
                                            Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> Error al enviar la respuesta", DateTime.Now));
                                        }
                                        // Serves exactly one request per connection, then pauses a
                                        // second before the next accept.
                                        cliente.Close();
                                        Thread.Sleep(1000);




                                    }
                                }

                            }

                            // Reached only through the '~' shutdown path, because the loop has no
                            // other exit.
                            listener.Stop();
                            Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> Se cerro el socket server 7070", DateTime.Now));
                            Thread.Sleep(1000);

                        } catch (Exception e) {
                            // Any exception in the 7070 setup or loop, such as the port already
                            // being bound, ends the listener. ClosePCL still runs afterwards.
                            Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> LinkPoint Component Excepcion Escucha 7070: ", DateTime.Now) + e);
                        }
                    } else {
                        Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> Existe un problema con el Dispositivo, reinicie el componente y verifique su Pinpad!!!", DateTime.Now));
                    }

                    // Stops the PCL service once the 7070 side finishes. The 7077 thread may still
                    // be running and would then call into a stopped service.
                    ClosePCL();
                    Thread.Sleep(1000);
                    Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> Se cerro el servicio PCL", DateTime.Now));

                } else {
                    Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> Cierre el componente, desconecte el Pinpad y reinicie el componente!!!", DateTime.Now));
                }

            } catch (Exception ex) {
                Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> LinkPoint Component Excepcion: ", DateTime.Now) + ex);
            }






        }



        /// <summary>
        /// Sends msg to the device bridge at localIP:puerto and returns the reply text. On failure
        /// it returns a short code: "-2" send, "-3" or "-4" receive, "-7" failure after connect,
        /// "-6" connect failure, "-5" unexpected, and "" when the bridge could not be added.
        /// </summary>
        private static string APcl(int tipo, String msg, String localIP, int puerto) {
            // Fixed acknowledgement sent back on the same connection after a TR0 reply is read.
            string rp = "0026|REQUEST:TR1|RESULTADO:00|";
            int length = 0;
            // An empty serial number means the device is not answering. The service is then
            // restarted and the activated terminal re-read before the request proceeds.
            if (getFullSerialNumberCmd().Length<1) {
                ClosePCL();
                Thread.Sleep(1000);
                OpenPCL();
                Thread.Sleep(1000);
                infoDisp();
            }


            string responseData;
            try {

                // Connects to the host's own IPv4 address found at startup, not to loopback.
                IPAddress direccionLocal = IPAddress.Parse(localIP);
                _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);


                // A return of 0 means the bridge was created and -2 means it already exists. Both
                // allow the connect, and any other value returns "".
                int b1 = PCLService.addDynamicBridge(puerto, 0);
                if (b1 == 0 || b1 == -2) {
                    if (b1 == 0) {
                        Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> Bridge PCL 1080 creado!!", DateTime.Now));
                    } else {
                        Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> Bridge PCL 1080 ya existente!!", DateTime.Now));
                    }

                    Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> Dispositivo 1080 en escucha...", DateTime.Now));
                    IPEndPoint ePuerto = new IPEndPoint(direccionLocal, puerto);
                    try {

                        // A refused or failed connect throws into the inner catch. There Connected
                        // is false, so the result is "-6".
                        _socket.Connect(ePuerto);

                        Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> TX1 (", DateTime.Now) + puerto + ")   : [" + msg + "]\n");

                        // Sends the request as ASCII. Send returns a byte count or throws, and a
                        // thrown error is handled by the inner catch.
                        if (_socket.Send(Encoding.ASCII.GetBytes(msg)) == -1) {
                            Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> Error al enviar la peticion.", DateTime.Now));
                            _socket.Close();
                            Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> CERRE SOCKET ", DateTime.Now) + puerto + "");
                            Thread.Sleep(1000);
                            return "-2";
                        }

                        // Receive the server response.

                        _socket.ReceiveTimeout = 120000;

                        Byte[] mensajeR = Encoding.ASCII.GetBytes(new string(' ', 1024));
                        Array.Clear(mensajeR, 0, mensajeR.Length);

                        // Blocks for at most 120000 ms, which is two minutes, for a single read of
                        // up to 1024 bytes. A timeout throws a SocketException, and the inner
                        // catch reports it as "-7" because the socket is still connected.
                        length = _socket.Receive(mensajeR);
                        if (length < 0) {
                            Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> Error al recibir los datos", DateTime.Now));
                            _socket.Close();
                            Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> CERRE SOCKET ", DateTime.Now) + puerto + "");
                            Thread.Sleep(1000);
                            return "-3";
                        } else if (length == 0) {
                            Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> Cliente cerro conexion", DateTime.Now));
                            _socket.Close();
                            Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> CERRE SOCKET ", DateTime.Now) + puerto + "");
                            Thread.Sleep(1000);
                            return "-4";
                        }


                        // Decodes the reply as UTF-8, while the request was sent as ASCII.
                        responseData = Encoding.UTF8.GetString(mensajeR, 0, length);

                        Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> RX1 (", DateTime.Now) + puerto + ") : [" + responseData + "]\n");


                        // Only TR0 requests get the rp acknowledgement. If that send throws, the
                        // inner catch returns "-7" and the reply already read is lost.
                        if (tipo == 1) {



                            Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> TX2 (", DateTime.Now) + puerto + ") : [" + rp + "]\n");

                            if (_socket.Send(Encoding.ASCII.GetBytes(rp)) == -1) {
                                Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> Error al enviar la peticion TR1", DateTime.Now));

                            }
                        }




                        _socket.Close();
                        Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> CERRE SOCKET ", DateTime.Now) + puerto + " ");
                        Thread.Sleep(1000);
                        return responseData;




                    } catch (Exception) {
                        // Connected separates the two failures. An exception after a successful
                        // connect gives "-7", and one before it gives "-6".
                        if (_socket.Connected) {
                            _socket.Close();
                            Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> CERRE SOCKET ", DateTime.Now) + puerto + "");
                            Thread.Sleep(1000);


                            Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> Timeout de Respuesta", DateTime.Now));

                            return "-7";
                        } else {
                            Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> Error al crear el Bridge PCL ",
                            DateTime.Now) + puerto + " ");
                            _socket.Close();
                            return "-6";
                        }
                    }




                } else {
                    // Closes the never-connected socket when addDynamicBridge returns anything but
                    // 0 or -2. The empty result is later shown as the -5 line.
                    _socket.Close();
                    return "";
                }
            } catch (Exception e) {
                // Catches anything outside the inner try, for example IPAddress.Parse throwing on
                // an empty localIP, and reports it as "-5".
                Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> Unexpected exception : {1}", DateTime.Now, e));
                return "-5";
            }
        }

        /// <summary>
        /// Works like APcl for cancellations on port 1090, with three differences: it uses
        /// _socket2, waits 60 seconds instead of 120, and skips both the serial-number check and
        /// the TR1 acknowledgement. It returns the same reply-or-code strings.
        /// </summary>
        private static String APclCan(int tipo, String msg, String localIP, int puerto) {

            int length = 0;

            string responseData;
            try {

                IPAddress direccionLocal = IPAddress.Parse(localIP);
                _socket2 = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);


                // Uses the same bridge rule as APcl: 0 means created and -2 means already present.
                // Any other value returns "", which Escucha2 shows as the -5 line.
                int b1 = PCLService.addDynamicBridge(puerto, 0);
                if (b1 == 0 || b1 == -2) {
                    if (b1 == 0) {
                        Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> Bridge PCL 1090 creado!!", DateTime.Now));
                    } else {
                        Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> Bridge PCL 1090 ya existente!!", DateTime.Now));
                    }

                    Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> Dispositivo 1090 en escucha...", DateTime.Now));
                    IPEndPoint ePuerto = new IPEndPoint(direccionLocal, puerto);
                    try {

                        _socket2.Connect(ePuerto);

                        Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> TX (", DateTime.Now) + puerto + ")   : [" + msg + "]\n");

                        if (_socket2.Send(Encoding.ASCII.GetBytes(msg)) == -1) {
                            Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> Error al enviar la peticion.", DateTime.Now));
                            _socket2.Close();
                            Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> CERRE SOCKET ", DateTime.Now) + puerto + "");
                            Thread.Sleep(1000);
                            return "-2";
                        }

                        // Receive the server response.

                        _socket2.ReceiveTimeout = 60000;

                        Byte[] mensajeR = Encoding.ASCII.GetBytes(new string(' ', 1024));
                        Array.Clear(mensajeR, 0, mensajeR.Length);

                        // Blocks for at most 60000 ms. A timeout throws, and the inner catch
                        // returns "-7" because the socket is connected.
                        length = _socket2.Receive(mensajeR);
                        if (length < 0) {
                            Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> Error al recibir los datos", DateTime.Now));
                            _socket2.Close();
                            Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> CERRE SOCKET ", DateTime.Now) + puerto + "");
                            Thread.Sleep(1000);
                            return "-3";
                        } else if (length == 0) {
                            Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> Cliente cerro conexion", DateTime.Now));
                            _socket2.Close();
                            Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> CERRE SOCKET ", DateTime.Now) + puerto + "");
                            Thread.Sleep(1000);
                            return "-4";
                        }


                        // Decodes the reply as UTF-8 and returns it unchanged after closing
                        // _socket2.
                        responseData = Encoding.UTF8.GetString(mensajeR, 0, length);

                        Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> RX (", DateTime.Now) + puerto + ") : [" + responseData + "]\n");


                        _socket2.Close();
                        Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> CERRE SOCKET ", DateTime.Now) + puerto + " ");
                        Thread.Sleep(1000);
                        return responseData;




                    } catch (Exception) {
                        if (_socket2.Connected) {
                            _socket2.Close();
                            Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> CERRE SOCKET ", DateTime.Now) + puerto + "");
                            Thread.Sleep(1000);


                            Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> Timeout de Respuesta", DateTime.Now));

                            return "-7";
                        } else {
                            Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> Error al crear el Bridge PCL ",
                            DateTime.Now) + puerto + " ");
                            _socket2.Close();
                            return "-6";
                        }
                    }




                } else {
                    _socket2.Close();
                    return "";
                }
            } catch (Exception e) {
                Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> Unexpected exception : {1}", DateTime.Now, e));
                return "-5";
            }
        }


        /// <summary>
        /// Resets the enumeration state so the first getUSBDevices call in activateCOM starts from
        /// zero entries and no buffer.
        /// </summary>
        static void clean_result_list() {
            if (pUsbCompanions != null)
                pUsbCompanions = null;

            pdwEntries = 0;
            pdwSize = 0;
        }


        /// <summary>
        /// Runs the port 7077 loop on its own thread. Parsing, the local '~' shutdown and the error
        /// mapping mirror the 7070 loop, but only REQUEST:CAN is forwarded, to port 1090 through
        /// APclCan.
        /// </summary>
        public static void Escucha2() {

            try {

                string localIP = "";

                // Repeats the address search from Main, again keeping the last IPv4 address. This
                // thread's localIP is used for the '~' origin check and the bridge connect.
                foreach (IPAddress ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList) {
                    if (ip.AddressFamily.ToString() == "InterNetwork") {
                        localIP = ip.ToString();
                    }
                }


                TcpListener listener = new TcpListener(IPAddress.Any, 7077);
                int size = 0;
                string str = "";
                int caracter = 0;
                string resultado = "";
                Socket cliente = null;
                int quit = 0;
                int puerto = 1090;
                listener.Start();
                // Enter the listening loop. 
                while (true) {
                    Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> Puerto 7077 en escucha....", DateTime.Now));

                    cliente = listener.AcceptSocket();


                    if (cliente != null) {
                        Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> LinkPoint Component 7077 ligado a: ", DateTime.Now) + cliente.RemoteEndPoint);
                        IPAddress origen = ((IPEndPoint)cliente.RemoteEndPoint).Address;

                        // Uses one Receive into a zeroed 1024-byte buffer. Bytes beyond the first
                        // read, or past 1024, are never seen.
                        Byte[] mensajeR = Encoding.ASCII.GetBytes(new string(' ', 1024));
                        Array.Clear(mensajeR, 0, mensajeR.Length);

                        try {
                            size = cliente.Receive(mensajeR);
                        } catch (SocketException) {
                            size = -1;
                        }
                        str = "";
                        if (size < 0) {
                            Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> Error al recibir los datos", DateTime.Now));
                            cliente.Close();

                        } else if (size == 0) {
                            cliente.Close();
                            Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> Cliente cerro conexion", DateTime.Now));
                        } else {
                            for (int i = 0; i < size; i++) {
                                caracter = mensajeR[i];


                                //parsear caracteres indeseables
                                if (caracter == 10 || caracter == 13) {
                                    break;
                                }

                                // The same local-only '~' rule as on 7070. It stops only this
                                // thread's loop, and the 7070 listener keeps running.
                                if (caracter == 126 && (IPAddress.IsLoopback(origen) || origen.ToString() == localIP)) {
                                    cliente.Close();
                                    quit = 1;
                                    Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> Se solicito cerrar el componente", DateTime.Now));
                                    break;
                                } else {
                                    str = str + Convert.ToChar(mensajeR[i]).ToString();
                                }

                            }

                            if (quit == 1) {
                                break;
                            }



                            Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> Recibi: [", DateTime.Now) + str + "]\n");


                            // Only text containing REQUEST:CAN reaches the device. Anything else
                            // is answered with the -9 message without any device traffic.
                            if (str.Contains("REQUEST:CAN")) {
                                puerto = 1090;
                                resultado = APclCan(0, str, localIP, puerto);

                            }else { 
                               
                                resultado = "-9";
                            }




                            // Uses the 7070 mapping, except -8 is replaced by -9. As there, "-6"
                            // and "" fall through to the -5 line.
                            if (resultado.Length < 3) {
                                if (resultado.Contains("-1")) {
                                    resultado = "RESPONSE:TR0|RESULT:-1|ERROR AL CREAR EL BRIDGE PCL";
                                } else if (resultado.Contains("-2")) {
                                    resultado = "RESPONSE:TR0|RESULT:-2|ERROR AL ENVIAR LA PETICION";
                                } else if (resultado.Contains("-3")) {
                                    resultado = "RESPONSE:TR0|RESULT:-3|ERROR AL RECIBIR LA RESPUESTA";
                                } else if (resultado.Contains("-4")) {
                                    resultado = "RESPONSE:TR0|RESULT:-4|ERROR EL CLIENTE CERRO CONEXION";
                                } else if (resultado.Contains("-7")) {
                                    resultado = "RESPONSE:TR0|RESULT:-7|ERROR TIMEOUT ENVIO/RECEPCION AL PINPAD";
                                } else if (resultado.Contains("-9")) {
                                    resultado = "RESPONSE:TR0|RESULT:-9|ERROR MENSAJE AL PUERTO 7077 NO ES UNA CANCELACION";
                                } else {
                                    resultado = "RESPONSE:TR0|RESULT:-5|ERROR CONEXION";
                                }
                            }



                            try {
                                cliente.Send(Encoding.ASCII.GetBytes(resultado));
                            } catch (SocketException) {
                                Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> Error al enviar la respuesta", DateTime.Now));
                            }
                            // Serves one request per connection and pauses a second before
                            // accepting again.
                            cliente.Close();
                            Thread.Sleep(1000);




                        }
                    }

                }

                // Reached only after a local '~', which stops accepting on 7077.
                listener.Stop();
                Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> Se cerro el socket server", DateTime.Now));
                Thread.Sleep(1000);


            } catch (Exception e) {
                Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> LinkPoint Component Excepcion Escucha 7077: ", DateTime.Now) + e);
            }
        }


       /// <summary>
       /// Reads the device serial into a 50-character buffer. It returns "" when
       /// getFullSerialNumber reports failure, and APcl treats that as the signal to restart the
       /// service.
       /// </summary>
       static String getFullSerialNumberCmd() {


            StringBuilder serial = new StringBuilder(50);


            // The capacity passed, 50, matches the StringBuilder size, so the call has a bounded
            // buffer to fill.
            bool resultado = PCLService.getFullSerialNumber(serial, 50);


            if (resultado) {
                Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> GetFullSerialNumber > serial : ", DateTime.Now) + serial);
                return serial.ToString();
            } else {

                Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> GetFullSerialNumber > serial : ----", DateTime.Now));
                Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> Restableciendo servicio espere por favor...", DateTime.Now));
                return "";
            }
        }



        /// <summary>
        /// Only logs the service state and returns nothing. A status text of "1" is logged as
        /// connected, and any other text, or a failed call, is logged as not connected.
        /// </summary>
        static void RefreshStatus() {
            StringBuilder serverStatus = new StringBuilder(10);
            bool result = PCLService.serverStatus(serverStatus);
            if (result) {
                if (serverStatus.ToString().Equals("1")) {
                    Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> ServerStatus conectado: OK", DateTime.Now));
                } else {

                    Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> ServerStatus conectado: NO", DateTime.Now));
                }
            } else {
                Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> ServerStatus conectado: NO", DateTime.Now));
            }
        }

        //open PCl service
        static bool OpenPCL() {
            // Makes up to 20 back-to-back start attempts with no delay between them. It returns
            // true on the first success and false if all 20 fail.
            bool resultado = false;
            // The status is logged once, before any start attempt.
            RefreshStatus();
            for (int i = 0; i < 20; i++) {


                if (PCLService.startPclService()) {
                    Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> PCL Abierto!!!", DateTime.Now));
                    resultado = true;
                    break;
                } else {
                    Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> No se pudo abrir el servicio PCL.", DateTime.Now));
                    resultado = false;
                }
            }

            return resultado;

        }

        /// <summary>
        /// Only logs the outcome of stopPclService. Callers cannot see whether it succeeded.
        /// </summary>
        static void ClosePCL() {
            if (PCLService.stopPclService()) {
                Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> PCL Cerrado!!!", DateTime.Now));
            } else {
                Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> No se pudo cerrar el servicio PCL.", DateTime.Now));
            }

        }


        /// <summary>
        /// Asks for the currently activated terminal using a 128-character buffer. A return of 1
        /// counts as found and saves the port in szPort. Any other value means none is active.
        /// </summary>
        static bool infoDisp() {

            int deviceType = 0;
            StringBuilder comPort = new StringBuilder(128);

            if (PCLUtilities.getActivatedDevice(comPort, 128, ref deviceType) == 1) {
                Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> Esta disponible la Terminal: [", DateTime.Now) + comPort + "]");
                szPort = comPort.ToString();
                return true;


            } else {
                Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> No hay ninguna Terminal disponible", DateTime.Now));
                return false;

            }

        }

        
        /// <summary>
        /// Enumerates USB terminals in two calls. The first passes no buffer to learn the entry
        /// count, and the second fills one USB_COMPANION_INFO. The method returns true only when it
        /// activates a terminal that was not already active.
        /// </summary>
        static bool activateCOM() {


            int pdwBytes = 0;
            int dwRet = 0;
            // Clears any previous result so a stale entry count is never passed into the first
            // query.
            clean_result_list();

            dwRet = PCLUtilities.getUSBDevices(null, ref pdwBytes, ref pdwEntries);
            Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> dwRet: [", DateTime.Now) + dwRet + "]");

            // The size query must return 2 and report at least one entry. Otherwise the "USB 2"
            // message is logged and the method returns false.
            if ((dwRet == 2) && (pdwEntries > 0)) {

                pUsbCompanions = new PCLUtilities.USB_COMPANION_INFO();

                // Passes the size of one struct as the buffer size, so the second call has room
                // for one entry regardless of pdwEntries.
                pdwBytes = Marshal.SizeOf(typeof(PCLUtilities.USB_COMPANION_INFO));

                dwRet = PCLUtilities.getUSBDevices(pUsbCompanions, ref pdwBytes, ref pdwEntries);


                // The fill call is accepted on 1 or 8. Any other code, or zero entries, leads to
                // the "USB 1" message.
                if ((dwRet == 1) || (dwRet == 8)) {
                    if (pdwEntries > 0) {

                        for (int idx = 0; idx < pdwEntries; idx++) {
                            // Every pass reads the same single struct, so each iteration prints
                            // and checks the same port. An already activated entry is only logged.
                            if (pUsbCompanions.fActivated) {
                                Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> #  - ", DateTime.Now) + idx + " - " + pUsbCompanions.szPort + " : " + pUsbCompanions.szName + " - Disponible");

                            } else {

                                Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> # - ", DateTime.Now) + idx + " - " + pUsbCompanions.szPort + " : " + pUsbCompanions.szName + " - NO Disponible");


                                // The first successful activation returns true at once. A failed
                                // one is logged, and the loop goes on.
                                if (PCLUtilities.activateUSBDevice(pUsbCompanions.szPort)) {
                                    Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> Se activo Dispositivo", DateTime.Now));

                                    return true;
                                } else {
                                    Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> No se pudo activar Dispositivo", DateTime.Now));
                                }
                            }
                        }

                        // Reached when no entry was newly activated, including when the only entry
                        // was already active, which also returns false.
                        return false;
                    }
                }

                Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> No hay ninguna terminal conecada al puerto USB 1", DateTime.Now));
            } else {

                Console.WriteLine(String.Format("{0:yyyyMMdd HH:mm: ss} - [LOG] -> No hay ninguna terminal conecada al puerto USB 2", DateTime.Now));
            }

            return false;
        }


    }

}
