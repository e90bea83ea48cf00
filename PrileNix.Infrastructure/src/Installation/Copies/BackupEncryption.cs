/*
 * Encrypts a backup stream with AES-GCM under a PBKDF2-SHA256 key derived from a password, and
 * decrypts it back. The writer first emits a 36-byte header: eight magic bytes, a big-endian
 * iteration count, a 16-byte salt and an 8-byte nonce prefix. After that come blocks of up to 1
 * MB, each made of a 4-byte length word whose top bit marks the final block, a 16-byte tag and the
 * ciphertext. A block's nonce is the prefix plus its big-endian number, and its associated data is
 * the whole header plus that number and the last flag, so DecryptAsync must rebuild both in the
 * same order. Only disposing the writer ends a valid file.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using PrileNix.Domain;

namespace PrileNix.Infrastructure.Installation.Copies;

/// <summary>
/// Шифрование резервной копии ключом, выведенным из пароля. Формат файла — потоковый:
/// заголовок и блоки по 1 МБ, у каждого свой тег, номер блока и признак «последний» входят
/// в ассоциированные данные, поэтому усечение не пройдёт незамеченным. Число итераций входит
/// в заголовок, а заголовок — в ассоциированные данные, и любое его изменение ломает тег.
/// Пароль не хранится нигде.
/// </summary>
public static class BackupEncryption
{
    /// <summary>
    /// Written into new headers only; DecryptAsync takes the count from the header, so changing
    /// this leaves older files readable.
    /// </summary>
    private const int Iterations = 600_000;
    /// <summary>
    /// Upper bound on the count accepted from a header, capping the PBKDF2 work that a damaged
    /// header can demand.
    /// </summary>
    private const int MaxIterations = 10_000_000;
    private const int SaltSize = 16;
    private const int PrefixSize = 8;
    private const int TagSize = 16;
    private const int BlockSize = 1024 * 1024;
    /// <summary>
    /// 36 = 8 magic + 4 iterations + 16 salt + 8 nonce prefix, so the salt sits at offset 12 and
    /// the prefix at offset 28.
    /// </summary>
    private const int HeaderSize = 36;
    /// <summary>
    /// Top bit of the block length word; as an int it equals int.MinValue, and lengths never exceed
    /// BlockSize, so they never collide with it.
    /// </summary>
    private const int LastFlag = unchecked((int)0x80000000);

    private static readonly byte[] Magic = "TFCBK1\0\0"u8.ToArray();

    /// <summary>Понимает ли этот поток, что это наш зашифрованный файл, — по первым
    /// восьми байтам; позиция потока не меняется.</summary>
    public static async Task<bool> IsEncryptedAsync(Stream source, CancellationToken cancellationToken)
    {
        // The position is saved and restored, so the stream must be seekable; a stream shorter
        // than eight bytes gives false rather than an error.
        var start = source.Position;
        var header = new byte[Magic.Length];
        var read = await source.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false, cancellationToken);
        source.Position = start;
        return read == header.Length && header.AsSpan().SequenceEqual(Magic);
    }

    /// <summary>
    /// Поток, шифрующий всё записанное в него в <paramref name="target"/>; закрытие потока
    /// дописывает последний блок.
    /// </summary>
    public static Stream Encrypt(Stream target, string password) => new Writer(target, password);

    /// <summary>Расшифровывает поток обратно, проверяя целостность каждого блока. При
    /// неверном пароле и повреждённом файле выдаёт ошибки одного типа с разными кодами.</summary>
    public static async Task DecryptAsync(
        Stream source,
        Stream target,
        string password,
        CancellationToken cancellationToken)
    {
        var header = new byte[HeaderSize];
        await ReadAsync(source, header, cancellationToken);
        var iterations = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(Magic.Length));
        if (!header.AsSpan(0, Magic.Length).SequenceEqual(Magic) || iterations < 1 || iterations > MaxIterations)
        {
            throw new DomainException("backup_damaged");
        }

        // Salt and iterations come from the stored header, so the same password rebuilds the
        // writer's 32-byte key.
        using var aes = new AesGcm(KeyOf(password, header.AsSpan(12, SaltSize), iterations), TagSize);
        var prefix = header.AsMemory(HeaderSize - PrefixSize, PrefixSize);

        // Holds the length word followed by the tag, which are the first 20 bytes the writer emits
        // for each block.
        var head = new byte[TagSize + 4];
        var cipher = new byte[BlockSize];
        var plain = new byte[BlockSize];
        // Numbers start at 0 like the writer's counter and feed both the nonce and the associated
        // data, so a reordered or dropped block fails its tag.
        for (var number = 0U; ; number++)
        {
            await ReadAsync(source, head, cancellationToken);
            var word = BinaryPrimitives.ReadInt32BigEndian(head);
            var last = (word & LastFlag) != 0;
            // Example: word 0x8000012C gives last = true and length 300, while 0x00100000 gives a
            // non-final block of exactly 1 MB.
            var length = word & int.MaxValue;
            if (length > BlockSize)
            {
                throw new DomainException("backup_damaged");
            }

            // A length of 0 is valid: an empty final block still carries a tag that must check
            // out.
            await ReadAsync(source, cipher.AsMemory(0, length), cancellationToken);
            try
            {
                aes.Decrypt(
                    Nonce(prefix.Span, number),
                    cipher.AsSpan(0, length),
                    head.AsSpan(4),
                    plain.AsSpan(0, length),
                    Associated(header, number, last));
            }
            catch (AuthenticationTagMismatchException)
            {
                // Несовпадение тега на первом блоке считаем неверным паролем, на остальных — порчей.
                throw new DomainException(number == 0 ? "backup_password_wrong" : "backup_damaged");
            }

            await target.WriteAsync(plain.AsMemory(0, length), cancellationToken);
            if (last)
            {
                break;
            }
        }

        // Any byte after the final block means data was appended, which is reported as damage.
        if (await source.ReadAsync(new byte[1], cancellationToken) != 0)
        {
            throw new DomainException("backup_damaged");
        }
    }

    /// <summary>
    /// A premature end of stream (truncation) becomes backup_damaged; other exceptions pass through
    /// unchanged.
    /// </summary>
    private static async Task ReadAsync(Stream source, Memory<byte> buffer, CancellationToken cancellationToken)
    {
        try
        {
            await source.ReadExactlyAsync(buffer, cancellationToken);
        }
        catch (EndOfStreamException)
        {
            throw new DomainException("backup_damaged");
        }
    }

    /// <summary>
    /// A 32-byte output means AesGcm runs with a 256-bit key.
    /// </summary>
    private static byte[] KeyOf(string password, ReadOnlySpan<byte> salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(password.AsSpan(), salt, iterations, HashAlgorithmName.SHA256, 32);

    /// <summary>
    /// The 12-byte nonce is the file's 8-byte prefix plus the block number, so it differs for every
    /// block within one file.
    /// </summary>
    private static byte[] Nonce(ReadOnlySpan<byte> prefix, uint number)
    {
        var result = new byte[PrefixSize + 4];
        prefix.CopyTo(result);
        BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(PrefixSize), number);
        return result;
    }

    /// <summary>
    /// The 41 bytes are the full header, the block number, and 1 or 0 for the last flag, so the
    /// same ciphertext cannot pass as final or non-final.
    /// </summary>
    private static byte[] Associated(byte[] header, uint number, bool last)
    {
        var result = new byte[HeaderSize + 4 + 1];
        header.CopyTo(result, 0);
        BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(HeaderSize), number);
        result[^1] = (byte)(last ? 1 : 0);
        return result;
    }

    /// <summary>Шифрует поток блоками, записывая их по мере накопления. <see cref="Flush"/>
    /// ничего не пишет: блок ещё мог быть не полным.</summary>
    private sealed class Writer : Stream
    {
        private readonly Stream _target;
        private readonly AesGcm _aes;
        private readonly byte[] _header = new byte[HeaderSize];
        private readonly byte[] _plain = new byte[BlockSize];
        /// <summary>
        /// Laid out exactly as a block on disk (length word, tag, then up to 1 MB of ciphertext),
        /// so each block goes out in one write.
        /// </summary>
        private readonly byte[] _cipher = new byte[TagSize + 4 + BlockSize];
        /// <summary>
        /// Number of plaintext bytes buffered in _plain, from 0 to BlockSize.
        /// </summary>
        private int _filled;
        private uint _number;
        private bool _finished;

        public Writer(Stream target, string password)
        {
            _target = target;
            Magic.CopyTo(_header, 0);
            BinaryPrimitives.WriteInt32BigEndian(_header.AsSpan(Magic.Length), Iterations);
            // Fills both the salt and the nonce prefix (bytes 12 to 35) with one random call.
            RandomNumberGenerator.Fill(_header.AsSpan(12));
            _aes = new AesGcm(KeyOf(password, _header.AsSpan(12, SaltSize), Iterations), TagSize);
            // The header is written at construction, so a writer disposed without data still
            // leaves a header plus an empty final block.
            _target.Write(_header);
        }

        public override bool CanRead => false;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        public override long Length => throw new NotSupportedException();

        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            while (buffer.Length > 0)
            {
                // A full block is written only when more data arrives, so the last full block
                // stays buffered for Dispose to mark as final. Exactly 1 MB of input gives one
                // last block; 1 MB plus 1 byte gives a plain 1 MB block and then a 1-byte last
                // block.
                if (_filled == BlockSize)
                {
                    WriteBlock(last: false);
                }

                var take = Math.Min(buffer.Length, BlockSize - _filled);
                buffer[..take].CopyTo(_plain.AsSpan(_filled));
                _filled += take;
                buffer = buffer[take..];
            }
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            // Encryption and the target write run synchronously, and the token is checked only
            // before they start.
            cancellationToken.ThrowIfCancellationRequested();
            Write(buffer, offset, count);
            return Task.CompletedTask;
        }

        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Write(buffer.Span);
            return ValueTask.CompletedTask;
        }

        public override void Flush()
        {
            // Неполный блок писать нельзя, а «конец» ещё не наступил — см. заголовок класса.
        }

        private void WriteBlock(bool last)
        {
            // The length and flag are stored unencrypted ahead of the tag; DecryptAsync reads them
            // back to size the ciphertext.
            BinaryPrimitives.WriteInt32BigEndian(_cipher, _filled | (last ? LastFlag : 0));
            _aes.Encrypt(
                Nonce(_header.AsSpan(HeaderSize - PrefixSize, PrefixSize), _number),
                _plain.AsSpan(0, _filled),
                _cipher.AsSpan(TagSize + 4, _filled),
                _cipher.AsSpan(4, TagSize),
                Associated(_header, _number, last));
            _target.Write(_cipher, 0, TagSize + 4 + _filled);
            _filled = 0;
            // After uint.MaxValue blocks this throws instead of wrapping to 0, which would repeat
            // a nonce.
            _number = checked(_number + 1);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !_finished)
            {
                // Всегда завершаемся «последним» блоком, даже пустым: иначе усечение файла по
                // границе блока осталось бы незамеченным. Повторный Dispose ничего не запишет.
                _finished = true;
                WriteBlock(last: true);
                // The target is flushed but not disposed, so the caller keeps ownership of it.
                _target.Flush();
                _aes.Dispose();
                // Clears the buffered plaintext once the final block is out.
                CryptographicOperations.ZeroMemory(_plain);
            }

            base.Dispose(disposing);
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
