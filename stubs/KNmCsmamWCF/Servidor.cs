// Stand-in for the Kactus application server: listens on 127.0.0.1 and speaks what NetTcpBinding(SecurityMode.None) speaks,
// one session (one KNmCsmamService) per connection, over one in-memory SQLite database.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Xml;
using KNmCsmamBD.ServiceReference;
using Microsoft.Data.Sqlite;

namespace KNmCsmamWCF
{
    public class Servidor
    {
        public const string Ns = "http://kactus";
        readonly TcpListener listener;
        readonly SqliteConnection db = new SqliteConnection("Data Source=:memory:");
        internal readonly string usuario;
        internal readonly string clave;
        readonly int idleSeconds;

        public int Puerto { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public Servidor(int puerto, string usuario, string clave, int idleSeconds)
        {
            this.usuario = usuario;
            this.clave = clave;
            this.idleSeconds = idleSeconds;
            db.Open();
            Ejecutar("create table PROGRAMAS(codigo, path); create table SALIDAS(empresa, usuario, programa, fecha); create table RMT(id integer primary key, datos)", new object[0], out _);
            listener = new TcpListener(IPAddress.Loopback, puerto);
            listener.Start();
            new Thread(() => { while (true) { TcpClient c = listener.AcceptTcpClient(); new Thread(() => Sesion(c)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
        }

        internal object[] Ejecutar(string sql, object[] valores, out int cambios)
        {
            lock (db)
            {
                using (SqliteCommand cmd = db.CreateCommand())
                {
                    cmd.CommandText = sql;
                    for (int i = 0; i < valores.Length; i++)
                    {
                        cmd.Parameters.AddWithValue("$" + (i + 1), valores[i] ?? DBNull.Value);
                    }
                    List<object> filas = new List<object>();
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        do
                        {
                            while (reader.Read())
                            {
                                object[] fila = new object[reader.FieldCount];
                                reader.GetValues(fila);
                                filas.Add(fila.Select(v => v is DBNull ? null : v).ToArray());
                            }
                        } while (reader.NextResult());
                        cambios = reader.RecordsAffected;
                    }
                    return filas.ToArray();
                }
            }
        }

        static int LeerTamano(Stream s)
        {
            int tamano = 0;
            for (int corrimiento = 0; ; corrimiento += 7)
            {
                int b = Leer(s);
                tamano |= (b & 0x7F) << corrimiento;
                if ((b & 0x80) == 0) return tamano;
            }
        }

        static int Leer(Stream s)
        {
            int b = s.ReadByte();
            if (b < 0) throw new EndOfStreamException();
            return b;
        }

        static byte[] LeerBytes(Stream s, int n)
        {
            byte[] buffer = new byte[n];
            s.ReadExactly(buffer, 0, n);
            return buffer;
        }

        void Sesion(TcpClient cliente)
        {
            using (cliente)
            {
                try
                {
                    cliente.ReceiveTimeout = idleSeconds * 1000;
                    Stream s = cliente.GetStream();
                    for (int registro = Leer(s); registro != 0x0C; registro = Leer(s))
                    {
                        if (registro == 0x00) LeerBytes(s, 2);
                        else if (registro == 0x01 || registro == 0x03) Leer(s);
                        else if (registro == 0x02) LeerBytes(s, LeerTamano(s));
                        else throw new InvalidDataException("Registro " + registro);
                    }
                    s.WriteByte(0x0B);
                    MessageEncoder encoder = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
                    BufferManager buffers = BufferManager.CreateBufferManager(0, int.MaxValue);
                    KNmCsmamService servicio = new KNmCsmamService(this);
                    for (int registro = Leer(s); registro == 0x06; registro = Leer(s))
                    {
                        Message request = encoder.ReadMessage(new ArraySegment<byte>(LeerBytes(s, LeerTamano(s))), buffers);
                        Message reply = Atender(servicio, request);
                        reply.Headers.RelatesTo = request.Headers.MessageId;
                        ArraySegment<byte> envelope = encoder.WriteMessage(reply, int.MaxValue, buffers);
                        s.WriteByte(0x06);
                        for (uint n = (uint)envelope.Count; ; n >>= 7)
                        {
                            s.WriteByte((byte)(n < 0x80 ? n : (n & 0x7F) | 0x80));
                            if (n < 0x80) break;
                        }
                        s.Write(envelope.Array, envelope.Offset, envelope.Count);
                    }
                    s.WriteByte(0x07);
                }
                catch (IOException)
                {
                    // sesión inactiva o cerrada por el cliente
                }
            }
        }

        static Message Atender(KNmCsmamService servicio, Message request)
        {
            MethodInfo op = typeof(IAppServerWcf).GetMethods().First(m => m.GetCustomAttribute<OperationContractAttribute>().Action == request.Headers.Action);
            ParameterInfo[] parametros = op.GetParameters();
            object[] args = new object[parametros.Length];
            XmlDictionaryReader body = request.GetReaderAtBodyContents();
            body.ReadStartElement(op.Name, Ns);
            for (int i = 0; i < parametros.Length; i++)
            {
                if (!parametros[i].IsOut && body.IsStartElement(parametros[i].Name, Ns))
                {
                    args[i] = Serializador(parametros[i].ParameterType, parametros[i].Name).ReadObject(body);
                }
            }
            try
            {
                object resultado = op.Invoke(servicio, args);
                return Message.CreateMessage(request.Version, op.GetCustomAttribute<OperationContractAttribute>().ReplyAction, new Respuesta(op, resultado, args));
            }
            catch (TargetInvocationException ex)
            {
                return Message.CreateMessage(request.Version, new FaultCode("Sender"), ex.InnerException.Message, "http://www.w3.org/2005/08/addressing/soap/fault");
            }
        }

        static DataContractSerializer Serializador(Type tipo, string nombre)
        {
            return new DataContractSerializer(tipo.IsByRef ? tipo.GetElementType() : tipo, nombre, Ns, new[] { typeof(object[]) });
        }

        class Respuesta : BodyWriter
        {
            readonly MethodInfo op;
            readonly object resultado;
            readonly object[] args;

            public Respuesta(MethodInfo op, object resultado, object[] args) : base(true)
            {
                this.op = op;
                this.resultado = resultado;
                this.args = args;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                writer.WriteStartElement(op.Name + "Response", Ns);
                if (op.ReturnType != typeof(void))
                {
                    Serializador(op.ReturnType, op.Name + "Result").WriteObject(writer, resultado);
                }
                ParameterInfo[] parametros = op.GetParameters();
                for (int i = 0; i < parametros.Length; i++)
                {
                    if (parametros[i].ParameterType.IsByRef)
                    {
                        Serializador(parametros[i].ParameterType, parametros[i].Name).WriteObject(writer, args[i]);
                    }
                }
                writer.WriteEndElement();
            }
        }
    }
}
