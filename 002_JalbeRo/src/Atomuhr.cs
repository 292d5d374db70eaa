using System.Net.Sockets;

namespace JalbeRo;
