/*
 * Declares an argument class with no properties, so it carries no settings.
 */
using NewLife.Cube.Jobs;
using NewLife.Log;
using NewLife.Reflection;
using NewLife;
using NewLife.Data;
using NewLife.Http;
using NewLife.Messaging;
using NewLife.Threading;
using NewLife.Collections;

namespace Cysano.NCube.Jobs;

public class MemoryDiagnosticJobArgument
{
}
