/*
 * Turns a short text into a unit-length 512-float embedding using a local quantized BERT-style
 * ONNX model on the CPU. InitializeAsync loads the model, vocabulary and config lazily, after
 * checking each file's exact length and SHA-256, and then builds the tokenizer and inference
 * session. A failed load is stored and rethrown on every later call. EncodeAsync initializes
 * first, then tokenizes the text, runs the session and passes the first token's hidden state to
 * ReplyVectors.Normalize. A single-slot semaphore serializes initialization, encoding and
 * disposal, so only one of them runs at a time.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Microsoft.ML.Tokenizers;

namespace DouyinInteraction.Core.Replies;

public sealed class BgeReplyEncoder : IReplyEncoder, IDisposable
{
    public const int Dimensions = 512;
    public const int MaximumTokens = 128;
    public const int MaximumCharacters = 512;
    public const string Revision = "75c43b069aac4d136ba6bc1122f995fedcfd2781";
    public const string ModelSha256 = "15b717c382bcb518ba457b93ea6850ede7f4f1cd8937454aa06972366cd19bcc";

    private readonly string _directory;
    private InferenceSession? _session;
    private BertTokenizer? _tokenizer;
    private Exception? _initializationError;
    private bool _disposed;
    /// <summary>
    /// Guards _session, _tokenizer, _initializationError and _disposed. InitializeAsync releases it
    /// before EncodeAsync takes it again, so the gate is never held twice over.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    public string Status { get; private set; } = "本地语义模型尚未初始化";

    public BgeReplyEncoder(string? directory = null)
    {
        _directory = directory ?? Path.Combine(AppContext.BaseDirectory, "models", "reply-intent");
    }

    /// <summary>
    /// Built only from constants, so it changes whenever the revision, model digest, token limit or
    /// the fixed tokenizer and pooling tags change.
    /// </summary>
    public string ModelIdentity => $"bge-small-zh-v1.5:{Revision}:{ModelSha256}:bert-case-sensitive:cls-l2:no-instruction:{MaximumTokens}:v1";

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Once a session exists, later calls return here without doing any work.
            if (_session is not null) return;
            // A stored failure is never retried on this instance; every later call rethrows it,
            // wrapped in InvalidOperationException with the current status.
            if (_initializationError is not null)
                throw new InvalidOperationException(Status, _initializationError);
            Status = "正在加载本地 BGE CPU 语义模型";
            try
            {
                await Task.Run(InitializeCore, cancellationToken).ConfigureAwait(false);
                Status = "本地 BGE-small-zh-v1.5 INT8 CPU 已就绪 (CLS/L2, 512维, 128 tokens)";
            }
            catch (OperationCanceledException)
            {
                // Cancellation leaves _initializationError unset, so a later call tries the load
                // again.
                Status = "本地语义模型初始化已取消";
                throw;
            }
            catch (Exception ex)
            {
                // Ensures that no session survives a failed load, so the _session check above
                // stays false and the stored error is what callers see.
                _session?.Dispose();
                _session = null;
                _initializationError = ex;
                Status = $"本地语义模型不可用：{ex.Message}；仅保留安全的关键词匹配，请修复模型文件后重启";
                throw new InvalidOperationException(Status, ex);
            }
        }
        finally { _gate.Release(); }
    }

    private void InitializeCore()
    {
        // Each file must match its exact byte length and digest; any mismatch throws, and the
        // outer catch stores it as the initialization error.
        var model = ReadVerified("model_quantized.onnx", 24_010_842, ModelSha256);
        var vocab = ReadVerified("vocab.txt", 109_540, "45bbac6b341c319adc98a532532882e91a9cefc0329aa57bac9ae761c27b291c");
        using var config = JsonDocument.Parse(ReadVerified("config.json", 716, "d4193ead3a810fd694fa8a31d7fc72fbaebc0668b603e398734bf2f6538ff42f"));
        // The hidden size must equal Dimensions so that each output row fills the 512-float vector
        // exactly.
        if (config.RootElement.GetProperty("hidden_size").GetInt32() != Dimensions ||
            config.RootElement.GetProperty("model_type").GetString() != "bert")
            throw new InvalidDataException("BGE 模型配置不匹配");
        using var vocabStream = new MemoryStream(vocab, writable: false);
        // Casing is kept and each CJK character becomes its own token, matching the case-sensitive
        // tag in ModelIdentity.
        _tokenizer = BertTokenizer.Create(vocabStream, new BertOptions
        {
            LowerCaseBeforeTokenization = false,
            ApplyBasicTokenization = true,
            IndividuallyTokenizeCjk = true,
            RemoveNonSpacingMarks = false,
            ClassificationToken = "[CLS]",
            SeparatorToken = "[SEP]",
            PaddingToken = "[PAD]"
        });
        // Uses at most two intra-op threads: 8 processors give Math.Clamp(8, 1, 2) = 2, and a
        // single processor gives 1.
        using var options = new SessionOptions { IntraOpNumThreads = Math.Clamp(Environment.ProcessorCount, 1, 2), InterOpNumThreads = 1, ExecutionMode = ExecutionMode.ORT_SEQUENTIAL, GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_EXTENDED };
        var session = new InferenceSession(model, options);
        try
        {
            // Accepts only a graph whose inputs are input_ids and attention_mask, optionally with
            // token_type_ids, and whose last_hidden_state output has rank 3 and a last dimension
            // of 512. _session is set only after this passes.
            if (!session.InputMetadata.ContainsKey("input_ids") || !session.InputMetadata.ContainsKey("attention_mask") ||
                session.InputMetadata.Keys.Any(name => name is not ("input_ids" or "attention_mask" or "token_type_ids")) ||
                !session.OutputMetadata.TryGetValue("last_hidden_state", out var output) || output.Dimensions.Length != 3 || output.Dimensions[2] != Dimensions)
                throw new InvalidDataException("ONNX 输入/输出不是预期的 BGE BertModel");
            _session = session;
        }
        catch { session.Dispose(); throw; }
    }

    private byte[] ReadVerified(string name, int length, string digest)
    {
        var path = Path.Combine(_directory, name);
        if (!File.Exists(path)) throw new FileNotFoundException("缺少本地文件 " + path, path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The length is checked before reading, so a file of the wrong size is never loaded into
        // memory. The digest comparison is ordinal against lowercase hex, so the expected digest
        // must also be lowercase.
        if (stream.Length != length) throw new InvalidDataException(name + " 文件长度校验失败");
        var bytes = new byte[length];
        stream.ReadExactly(bytes);
        if (bytes.Length != length || !Convert.ToHexStringLower(SHA256.HashData(bytes)).Equals(digest, StringComparison.Ordinal))
            throw new InvalidDataException(name + " SHA256 校验失败");
        return bytes;
    }

    public async Task<float[]> EncodeAsync(string text, CancellationToken cancellationToken = default)
    {
        // Empty or whitespace-only text, or text longer than 512 UTF-16 chars, is rejected before
        // any model work.
        if (string.IsNullOrWhiteSpace(text) || text.Length > MaximumCharacters)
            throw new ArgumentOutOfRangeException(nameof(text), "语义输入为空或超过字符上限");
        // InitializeAsync takes and releases the gate itself, so it has to finish before the gate
        // is taken here. A stored load failure surfaces as InvalidOperationException.
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return await Task.Run(() => EncodeCore(text, cancellationToken), cancellationToken).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    private float[] EncodeCore(string text, CancellationToken cancellationToken)
    {
        // Special tokens are added, so the count includes the classification and separator tokens,
        // and position 0 holds the classification token.
        var ids = _tokenizer!.EncodeToIds(text, addSpecialTokens: true, considerPreTokenization: true, considerNormalization: true);
        // Nothing is truncated: input with more than 128 tokens is refused rather than cut short.
        if (ids.Count > MaximumTokens) throw new ArgumentOutOfRangeException(nameof(text), "语义输入超过128 tokens，已拒答");
        var shape = new[] { 1, ids.Count };
        var inputs = new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor("input_ids",
                new DenseTensor<long>(ids.Select(id => (long)id).ToArray(), shape)),
            NamedOnnxValue.CreateFromTensor("attention_mask",
                new DenseTensor<long>(Enumerable.Repeat(1L, ids.Count).ToArray(), shape))
        };
        // The input is a single unpadded sequence, so every attention-mask entry is 1 and every
        // token type id is 0.
        if (_session!.InputMetadata.ContainsKey("token_type_ids"))
            inputs.Add(NamedOnnxValue.CreateFromTensor("token_type_ids", new DenseTensor<long>(new long[ids.Count], shape)));
        using var runOptions = new RunOptions();
        // Cancellation sets Terminate so that a running inference stops. The runtime exception
        // this causes is turned into OperationCanceledException below.
        using var registration = cancellationToken.Register(() => runOptions.Terminate = true);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var results = _session.Run(inputs, ["last_hidden_state"], runOptions);
            var tensor = results.First().AsTensor<float>();
            if (tensor.Rank != 3 || tensor.Dimensions[0] != 1 || tensor.Dimensions[2] != Dimensions)
                throw new InvalidDataException("BGE 输出维度错误");
            var vector = new float[Dimensions];
            // Copies only sequence position 0, which holds the classification token's 512 hidden
            // values.
            for (var index = 0; index < Dimensions; index++) vector[index] = tensor[0, 0, index];
            return ReplyVectors.Normalize(vector);
        }
        catch (OnnxRuntimeException) when (cancellationToken.IsCancellationRequested)
        {
            throw new OperationCanceledException(cancellationToken);
        }
    }

    public void Dispose()
    {
        // Blocks until any running initialization or encode releases the gate. Calls after the
        // first return without doing anything.
        _gate.Wait();
        try
        {
            if (_disposed) return;
            _disposed = true;
            _session?.Dispose();
            _session = null;
            Status = "本地语义模型已释放";
        }
        finally { _gate.Release(); }
    }
}
