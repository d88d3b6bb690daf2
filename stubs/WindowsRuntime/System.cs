// Stand-in for the Windows Runtime projection (Windows.System, Windows.System.Profile and
// Windows.Storage.Streams), for the test build only: the signed-in user and the device id that
// SentryHelpers hashes into the anonymous user id, taken from this machine.
using System;
using System.Collections.Generic;
using System.Text;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.System
{
    public enum UserType
    {
        LocalUser = 0,
        RemoteUser = 1,
        LocalGuest = 2,
        RemoteGuest = 3,
        SystemManaged = 4,
    }

    public static class KnownUserProperties
    {
        public static string PrincipalName => "PrincipalName";
    }

    public sealed class User
    {
        public UserType Type => UserType.LocalUser;

        /// <summary>
        /// This stub returns one user only, while Windows lists every user.
        /// </summary>
        public static IAsyncOperation<IReadOnlyList<User>> FindAllAsync() =>
            new CompletedOperation<IReadOnlyList<User>>([new User()]);

        public IAsyncOperation<object> GetPropertyAsync(string value) =>
            new CompletedOperation<object>(value == KnownUserProperties.PrincipalName ? global::System.Environment.UserName : null);
    }
}

namespace Windows.System.Profile
{
    public enum SystemIdentificationSource
    {
        None = 0,
        Tpm = 1,
        Uefi = 2,
        Registry = 3,
    }

    public sealed class SystemIdentificationInfo
    {
        public IBuffer Id { get; init; }
        public SystemIdentificationSource Source { get; init; }
    }

    public static class SystemIdentification
    {
        /// <summary>
        /// Windows derives this id from hardware or the registry; this stub gives the UTF-8 machine
        /// name and always reports Registry as the source.
        /// </summary>
        public static SystemIdentificationInfo GetSystemIdForPublisher() => new()
        {
            Id = new ByteBuffer(Encoding.UTF8.GetBytes(global::System.Environment.MachineName)),
            Source = SystemIdentificationSource.Registry,
        };
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal sealed class ByteBuffer(byte[] bytes) : IBuffer
    {
        internal byte[] Bytes => bytes;

        public uint Length => (uint)bytes.Length;
    }

    public sealed class DataReader
    {
        private readonly byte[] bytes;
        private int position;

        private DataReader(byte[] bytes) => this.bytes = bytes;

        public static DataReader FromBuffer(IBuffer buffer) => new(((ByteBuffer)buffer).Bytes);

        public void ReadBytes(byte[] value)
        {
            Array.Copy(bytes, position, value, 0, value.Length);
            position += value.Length;
        }
    }
}
