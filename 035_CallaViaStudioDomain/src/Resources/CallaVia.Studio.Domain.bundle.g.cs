using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Dynamic;
using System.IO;
using System.IO.Compression;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;

namespace CallaVia.Studio.Domain.Resources
{
	public sealed class NativeModel3DExtractedBundle : IDisposable
	{
		private readonly System.Threading.Lock _disposeGate = new System.Threading.Lock();

		private bool _disposed;

		public string RootPath { get; }

		public string ModelPath { get; }

		public IReadOnlyList<NativeModel3DResourceAlias> Aliases { get; }

		internal NativeModel3DExtractedBundle(string rootPath, string modelPath, IReadOnlyList<NativeModel3DResourceAlias> aliases)
		{
			RootPath = rootPath;
			ModelPath = modelPath;
			Aliases = aliases;
		}

		public void Dispose()
		{
			lock (_disposeGate)
			{
				if (!_disposed)
				{
					Directory.Delete(RootPath, recursive: true);
					_disposed = true;
				}
			}
		}
	}

	internal sealed record NativeModel3DBundleManifest(int Version, string MainPath, NativeModel3DBundleRecord[] Files, NativeModel3DResourceAlias[] Aliases);

	internal sealed record NativeModel3DBundleRecord(string Path, long Length, string Hash);
}
#pragma warning restore
