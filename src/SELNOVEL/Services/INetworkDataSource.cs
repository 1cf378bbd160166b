/*
 * Declares a disposable source whose Prepare call returns a NetworkDataSourcePayload.
 */
using System;

namespace QuareRio.SELNOVEL.Services;

internal interface INetworkDataSource : IDisposable
{
    NetworkDataSourcePayload Prepare();
}
