using System.Linq;
using System.Text.Json;
using System.Security.Cryptography.X509Certificates;
using LansaVio.Core.Protocol;

namespace LansaVio.Core.Enrollment;

/// <summary>Answers one sync query from a client identified by its certificate.</summary>
public delegate SensorSyncAnswer SensorSyncHandler(X509Certificate2 clientCertificate, string query, string clientAddress);
