/*
 * Turns a model directory and an image job into a ComfyUI /prompt graph. Resolve finds the
 * diffusion, text encoder and VAE weights on disk. For a GGUF text encoder it calls
 * EnsureMmprojDiscoverable, which may hard-link or copy a vision projection file into place. Build
 * then takes the resulting WeightFiles, the set of node classes the running engine offers and the
 * job's request. It checks its nodes with Require and wires fixed-id nodes into one graph whose
 * model chain, conditioning and latent depend on acceleration and on generate versus edit.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace Sydario.App.ImageGen;

/// <summary>构建 ComfyUI /prompt 工作流（JSON）；所需节点须在传入的节点集合中存在</summary>
internal static class ComfyWorkflowBuilder
{
    /// <summary>
    /// Win32 CreateHardLink takes the new link name first and the existing file second; it is only
    /// reached from LinkOrCopy after an IsWindows check.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLink(string lpFileName, string lpExistingFileName, nint lpSecurityAttributes);

    /// <summary>
    /// Each weight is searched for on its own and a missing one throws at once, so the error names
    /// the first absent kind in the order UNET, CLIP, VAE. The GGUF flags come from the file
    /// extension alone and decide which loader classes Build requires.
    /// </summary>
    public static WeightFiles Resolve(string modelDir)
    {
        var unet = FindUnet(modelDir)
            ?? throw new System.InvalidOperationException("未在模型目录找到 diffusion / UNET 权重。");
        var clip = FindClip(modelDir)
            ?? throw new System.InvalidOperationException("未在模型目录找到 text encoder / CLIP 权重。");
        var vae = FindVae(modelDir)
            ?? throw new System.InvalidOperationException("未在模型目录找到 VAE 权重。");
        var clipGguf = clip.EndsWith(".gguf", System.StringComparison.OrdinalIgnoreCase);
        string? mmproj = null;
        if (clipGguf)
        {
            // Only a GGUF text encoder triggers this step; it can create a file next to the
            // encoder, and its result ends up in MmprojName.
            mmproj = EnsureMmprojDiscoverable(clip);
        }

        // Directories are dropped here, so WeightFiles and the loader nodes built from it carry
        // bare file names only.
        return new WeightFiles(
            System.IO.Path.GetFileName(unet),
            unet.EndsWith(".gguf", System.StringComparison.OrdinalIgnoreCase),
            System.IO.Path.GetFileName(clip),
            clipGguf,
            System.IO.Path.GetFileName(vae),
            mmproj);
    }

    /// <summary>GGUF 文本编码器按「剥掉量化后缀后的 CLIP 名」查找 mmproj 视觉投影文件：
    /// 目录中若没有前缀匹配的 mmproj，则以体积最大的 mmproj 为底本建立一个前缀已对齐的硬链接或副本。
    /// 只动磁盘上已有的 mmproj 文件，从不碰量化权重；目标已存在就不动。</summary>
    public static string? EnsureMmprojDiscoverable(string clipGgufPath)
    {
        // A missing path, missing directory, empty key or absence of candidates each return null
        // without touching the disk.
        if (string.IsNullOrWhiteSpace(clipGgufPath) || !System.IO.File.Exists(clipGgufPath))
        {
            return null;
        }

        var dir = System.IO.Path.GetDirectoryName(clipGgufPath);
        if (string.IsNullOrWhiteSpace(dir) || !System.IO.Directory.Exists(dir))
        {
            return null;
        }

        var clipFileStem = System.IO.Path.GetFileNameWithoutExtension(clipGgufPath);
        // Example: the encoder stem model-7B-Q4_K_M gives the key model-7b, which any mmproj whose
        // lowercased stem contains it will match.
        var matchKey = StripGgufQuantSuffix(clipFileStem).ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(matchKey))
        {
            return null;
        }

        // Candidates are .gguf files directly in the encoder's folder whose name contains mmproj
        // in any case; subfolders are not searched.
        var candidates = System.IO.Directory.EnumerateFiles(dir, "*.gguf", System.IO.SearchOption.TopDirectoryOnly)
            .Where(f => System.IO.Path.GetFileName(f)
                .Contains("mmproj", System.StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (candidates.Count == 0)
        {
            return null;
        }

        // 有匹配的就直接用，不动它（防止重复写、不覆盖用户选的那个）
        var match = candidates.FirstOrDefault(f =>
            System.IO.Path.GetFileNameWithoutExtension(f).ToLowerInvariant().Contains(matchKey, System.StringComparison.Ordinal));
        if (match is not null)
        {
            return System.IO.Path.GetFileName(match);
        }

        // 有 mmproj 但剥不到同一个前缀：以体积最大的为视觉投影底本，复制出一份前缀已对齐的副本
        var source = candidates.OrderByDescending(f => new System.IO.FileInfo(f).Length).First();
        var suffix = System.IO.Path.GetExtension(source);
        // The target is the stem without its quant tail plus -mmproj-BF16, e.g.
        // model-7B-mmproj-BF16.gguf; because that name contains the key, the next call takes the
        // match branch and returns early instead of linking again.
        var targetName = StripGgufQuantSuffix(clipFileStem) + "-mmproj-BF16" + (string.IsNullOrEmpty(suffix) ? ".gguf" : suffix);
        var targetPath = System.IO.Path.Combine(dir, targetName);
        // LinkOrCopy copies with overwrite off, so this check keeps an existing target from making
        // File.Copy throw.
        if (!System.IO.File.Exists(targetPath))
        {
            LinkOrCopy(source, targetPath);
        }

        // Only the file name is returned, whether the file was matched, created now or already
        // present.
        return targetName;
    }
    /// <summary>把末段量化标记（Q4_K_S / Q5_K_M / Q8_0 / IQ4_XS / UD-Q4_K_XL 等）剥掉</summary>
    internal static string StripGgufQuantSuffix(string name)
    {
        // The pattern is anchored at the end: optional - or _, optional ud-, optional i, then q,
        // one digit, an underscore and one to eight letters, digits, underscores or hyphens.
        // name-UD-Q4_K_XL loses -UD-Q4_K_XL, x-Q8_0 becomes x, and a name without such a tail
        // comes back unchanged.
        var m = System.Text.RegularExpressions.Regex.Match(
            name,
            @"[-_]?(?:ud-)?i?q[0-9]_[a-z0-9_\-]{1,8}$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return m.Success ? name[..m.Index] : name;
    }

    /// <summary>优先建立 NTFS 硬链接（不额外占用磁盘空间），失败时复制文件。</summary>
    private static void LinkOrCopy(string source, string dest)
    {
        // An exception from the native call is swallowed and a false result falls through too, so
        // every link failure ends in a copy; the copy itself can still throw.
        try
        {
            if (System.OperatingSystem.IsWindows() && CreateHardLink(dest, source, System.IntPtr.Zero))
            {
                return;
            }
        }
        catch
        {
        }
        // 跨盘符硬链接不支持，回落真实复制
        System.IO.File.Copy(source, dest, false);
    }

    /// <summary>
    /// Returns the graph as a JsonObject keyed by node id. Inputs fed by another node hold a Link
    /// to it, and the fixed ids let later nodes name earlier ones literally. localEditSourcePath
    /// only affects sizing.
    /// </summary>
    public static JsonObject Build(ImageGenJob job, WeightFiles weights, IReadOnlySet<string> nodes, string? lightningLora, IReadOnlyList<string> uploadedEditImages, string? localEditSourcePath = null)
    {
        // 加速档固定 4 步 cfg1；否则用请求里的档位
        bool accel = job.Request.UseLightning && !string.IsNullOrWhiteSpace(lightningLora);
        // Outside acceleration, non-positive values fall back: Steps 0 gives 20 and Cfg 0 gives 4;
        // with acceleration the request values are ignored.
        int steps = accel ? 4 : job.Request.Steps > 0 ? job.Request.Steps : 20;
        float cfg = accel ? 1f : (job.Request.Cfg > 0 ? job.Request.Cfg : 4f);
        // A negative seed draws a random one in [0, int.MaxValue); zero or more is passed through
        // unchanged.
        int seed = job.Request.Seed >= 0 ? job.Request.Seed : System.Random.Shared.Next(0, int.MaxValue);
        int width;
        int height;
        if (job.Kind == ImageGenJobKind.Edit)
        {
            // 改图按原图真实尺寸取宽高（缩到约 1MP、对齐 16）；读尺寸失败才回落档位表
            (width, height) = SizeForEditSource(localEditSourcePath, job.Request.AspectRatio);
        }
        else
        {
            (width, height) = SizeForAspect(job.Request.AspectRatio);
        }

        // These checks run before any node is built, so a missing class throws before any node
        // exists. CLIPTextEncode is needed in both modes because the empty negative prompt at id 7
        // uses it.
        Require(nodes, weights.UnetGguf ? "UnetLoaderGGUF" : "UNETLoader");
        Require(nodes, weights.ClipGguf ? "CLIPLoaderGGUF" : "CLIPLoader");
        Require(nodes, "VAELoader");
        Require(nodes, "KSampler");
        Require(nodes, "VAEDecode");
        Require(nodes, "SaveImage");
        Require(nodes, "CLIPTextEncode");

        var g = new JsonObject();
        // UNET / text encoder / VAE
        var unetInputs = new JsonObject
        {
            ["unet_name"] = weights.UnetName,
        };
        // Only the non-GGUF UNETLoader gets weight_dtype.
        if (!weights.UnetGguf)
        {
            unetInputs["weight_dtype"] = "default";
        }

        g["37"] = Node(weights.UnetGguf ? "UnetLoaderGGUF" : "UNETLoader", unetInputs);

        var clipInputs = new JsonObject
        {
            ["clip_name"] = weights.ClipName,
            ["type"] = "qwen_image",
        };
        if (!weights.ClipGguf)
        {
            // GGUF 节点无 device 参数
            clipInputs["device"] = "default";
        }

        g["38"] = Node(weights.ClipGguf ? "CLIPLoaderGGUF" : "CLIPLoader", clipInputs);

        g["39"] = Node("VAELoader", new JsonObject { ["vae_name"] = weights.VaeName });

        // modelLinkNode tracks the end of the model chain: 37 alone, or 37 then 60 with the LoRA,
        // then 66 when ModelSamplingAuraFlow exists; KSampler reads whichever came last.
        var modelLinkNode = "37";
        string pos;
        string latent;

        if (accel)
        {
            Require(nodes, "LoraLoaderModelOnly");
            g["60"] = Node("LoraLoaderModelOnly", new JsonObject
            {
                ["lora_name"] = lightningLora,
                ["strength_model"] = 1.0,
                ["model"] = Link(modelLinkNode),
            });
            modelLinkNode = "60";
        }

        // Unlike the other nodes this one is optional: when the engine lacks it the shift step is
        // left out instead of throwing.
        if (nodes.Contains("ModelSamplingAuraFlow"))
        {
            g["66"] = Node("ModelSamplingAuraFlow", new JsonObject
            {
                ["shift"] = 3.1,
                ["model"] = Link(modelLinkNode),
            });
            modelLinkNode = "66";
        }

        if (job.Kind == ImageGenJobKind.Edit)
        {
            if (uploadedEditImages.Count == 0)
            {
                throw new System.InvalidOperationException("图片编辑需要至少一张参考图。");
            }

            Require(nodes, "LoadImage");
            Require(nodes, "EmptySD3LatentImage");
            g["78"] = Node("LoadImage", new JsonObject { ["image"] = uploadedEditImages[0] });

            // 多图优先用 TextEncodeQwenImageEditPlus；单图优先用 TextEncodeQwenImageEdit，缺失时回落 EditPlus
            string editNode;
            if (uploadedEditImages.Count > 1 && nodes.Contains("TextEncodeQwenImageEditPlus"))
            {
                editNode = "TextEncodeQwenImageEditPlus";
            }
            else if (nodes.Contains("TextEncodeQwenImageEdit"))
            {
                editNode = "TextEncodeQwenImageEdit";
            }
            else if (nodes.Contains("TextEncodeQwenImageEditPlus"))
            {
                editNode = "TextEncodeQwenImageEditPlus";
            }
            else
            {
                throw new System.InvalidOperationException("当前生图引擎缺少 TextEncodeQwenImageEdit 节点，请更新 Comfy 运行时。");
            }

            var editInputs = new JsonObject
            {
                ["prompt"] = job.Request.Prompt ?? "",
                ["clip"] = Link("38"),
                ["vae"] = Link("39"),
            };
            if (string.Equals(editNode, "TextEncodeQwenImageEditPlus", System.StringComparison.Ordinal))
            {
                editInputs["image1"] = Link("78");
                // EditPlus takes at most three images: the first as image1 from node 78, and up to
                // two more loaded as nodes 81 and 82 into image2 and image3; later uploads are
                // ignored. The single-image node uses only the first upload.
                for (var i = 1; i < uploadedEditImages.Count && i < 3; i++)
                {
                    var imgNode = (80 + i).ToString();
                    g[imgNode] = Node("LoadImage", new JsonObject { ["image"] = uploadedEditImages[i] });
                    editInputs[$"image{i + 1}"] = Link(imgNode);
                }
            }
            else
            {
                editInputs["image"] = Link("78");
            }

            g["111"] = Node(editNode, editInputs);
            pos = "111";
            // Edits make one image, since batch_size is fixed at 1 here while generation uses
            // Count.
            g["58"] = Node("EmptySD3LatentImage", new JsonObject { ["width"] = width, ["height"] = height, ["batch_size"] = 1 });
            latent = "58";
        }
        else
        {
            Require(nodes, "EmptySD3LatentImage");
            g["6"] = Node("CLIPTextEncode", new JsonObject { ["text"] = job.Request.Prompt ?? "", ["clip"] = Link("38") });
            // A Count of zero or less still gives batch_size 1.
            g["58"] = Node("EmptySD3LatentImage", new JsonObject { ["width"] = width, ["height"] = height, ["batch_size"] = System.Math.Max(1, job.Request.Count) });
            pos = "6";
            latent = "58";
        }

        // The negative conditioning is an empty prompt through the same text encoder.
        g["7"] = Node("CLIPTextEncode", new JsonObject { ["text"] = "", ["clip"] = Link("38") });
        // With denoise 1 on an empty latent the sampler starts from pure noise; in edit mode the
        // source images reach it only through the positive conditioning from the edit encoder.
        g["3"] = Node("KSampler", new JsonObject
        {
            ["seed"] = seed,
            ["steps"] = steps,
            ["cfg"] = cfg,
            ["sampler_name"] = "euler",
            ["scheduler"] = "simple",
            ["denoise"] = 1,
            ["model"] = Link(modelLinkNode),
            ["positive"] = Link(pos),
            ["negative"] = Link("7"),
            ["latent_image"] = Link(latent),
        });
        g["8"] = Node("VAEDecode", new JsonObject { ["samples"] = Link("3"), ["vae"] = Link("39") });
        g["9"] = Node("SaveImage", new JsonObject
        {
            ["filename_prefix"] = "sydario",
            ["images"] = Link("8"),
        });

        return g;
    }

    /// <summary>
    /// Only 16:9 and 9:16 are recognised, in any case after trimming; null, empty or any other
    /// ratio such as 4:3 gives the square size.
    /// </summary>
    public static (int Width, int Height) SizeForAspect(string? ratio)
    {
        var r = (ratio ?? "1:1").Trim();
        if (r.Equals("16:9", System.StringComparison.OrdinalIgnoreCase))
        {
            return (1664, 928);
        }

        if (r.Equals("9:16", System.StringComparison.OrdinalIgnoreCase))
        {
            return (928, 1664);
        }

        return (1328, 1328);
    }

    /// <summary>以原图真实宽高为准——按面积缩放到约 1MP，对齐 16 并限定在 512–2048；读图失败回落档位表</summary>
    public static (int Width, int Height) SizeForEditSource(string? localPath, string? fallbackAspect)
    {
        const double TargetPixels = 1024.0 * 1024.0;
        const int Floor = 512;
        const int Ceil = 2048;

        // No path, a missing file, an unreadable header or a zero side all fall back to the aspect
        // table.
        if (!string.IsNullOrWhiteSpace(localPath)
            && System.IO.File.Exists(localPath)
            && TryReadImageSize(localPath, out var w, out var h)
            && w > 0
            && h > 0)
        {
            // Example: 4000×3000 gives scale √(1048576/12000000) ≈ 0.2956, so 1182.4 and 886.8
            // round to 1182 and 887, align to 1184 and 880, and pass the clamp unchanged.
            var pixels = (double)w * h;
            var scale = System.Math.Sqrt(TargetPixels / pixels);
            var tw = Align16((int)System.Math.Round(w * scale));
            var th = Align16((int)System.Math.Round(h * scale));
            // Each side is clamped separately, so very long images change shape: 4000×500 scales
            // to 2896×368 and ends as 2048×512.
            tw = System.Math.Clamp(tw, Floor, Ceil);
            th = System.Math.Clamp(th, Floor, Ceil);
            return (tw, th);
        }

        return SizeForAspect(fallbackAspect);
    }

    /// <summary>
    /// Rounds to the nearest multiple of 16 with ties going up, never below 16: 1182 gives 1184,
    /// 887 gives 880, 1000 gives 1008.
    /// </summary>
    private static int Align16(int v) => System.Math.Max(16, ((v + 8) / 16) * 16);

    /// <summary>纯 BCL 读 PNG/JPEG/WEBP 头宽高，零 NuGet 依赖</summary>
    private static bool TryReadImageSize(string path, out int width, out int height)
    {
        width = 0;
        height = 0;
        try
        {
            // Any read error, including a file too short for the offsets used below, lands in the
            // empty catch and the method returns false with zero sizes.
            using var fs = System.IO.File.OpenRead(path);
            using var br = new System.IO.BinaryReader(fs);
            var b0 = br.ReadByte();
            var b1 = br.ReadByte();
            var b2 = br.ReadByte();
            var b3 = br.ReadByte();
            if (b0 == 0x89 && b1 == 0x50 && b2 == 0x4E && b3 == 0x47)
            {
                // PNG stores width then height as big-endian 32-bit values from byte 16, in the
                // first chunk.
                fs.Position = 16;
                width = ReadInt32Be(br);
                height = ReadInt32Be(br);
                return width > 0 && height > 0;
            }

            if (b0 == 0xFF && b1 == 0xD8)
            {
                // Scans byte by byte for a marker start, skips fill bytes and the standalone start
                // and end markers, then reads the big-endian segment length, which counts its own
                // two bytes.
                fs.Position = 2;
                while (fs.Position < fs.Length - 8)
                {
                    if (br.ReadByte() != 0xFF)
                    {
                        continue;
                    }

                    var marker = br.ReadByte();
                    while (marker == 0xFF)
                    {
                        marker = br.ReadByte();
                    }

                    if (marker == 0xD8 || marker == 0xD9)
                    {
                        continue;
                    }

                    var segLen = (br.ReadByte() << 8) | br.ReadByte();
                    // Markers C0 to C3 are frame headers: one precision byte, then height before
                    // width, each 16-bit big-endian.
                    if (marker is >= 0xC0 and <= 0xC3)
                    {
                        br.ReadByte();
                        height = (br.ReadByte() << 8) | br.ReadByte();
                        width = (br.ReadByte() << 8) | br.ReadByte();
                        return width > 0 && height > 0;
                    }

                    // A length below 2 would not move the stream forward, so the scan stops there.
                    if (segLen < 2)
                    {
                        break;
                    }

                    fs.Position += segLen - 2;
                }
            }

            // For RIFF only the VP8 chunk is read: its width and height are little-endian 16-bit
            // values at byte 26, with the top two bits masked off to leave 14 bits each; other
            // chunk types return false.
            if (b0 == 0x52 && b1 == 0x49 && b2 == 0x46 && b3 == 0x46)
            {
                fs.Position = 12;
                var chunk = new string(br.ReadChars(4));
                if (chunk == "VP8 ")
                {
                    fs.Position = 26;
                    width = br.ReadUInt16() & 0x3FFF;
                    height = br.ReadUInt16() & 0x3FFF;
                    return width > 0 && height > 0;
                }
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// The reads run left to right, so the first byte is the high-order one; a leading byte of 0x80
    /// or more gives a negative value, which the callers' &gt; 0 checks reject.
    /// </summary>
    private static int ReadInt32Be(System.IO.BinaryReader br) =>
        (br.ReadByte() << 24) | (br.ReadByte() << 16) | (br.ReadByte() << 8) | br.ReadByte();

    private static JsonObject Node(string classType, JsonObject inputs) => new()
    {
        ["class_type"] = classType,
        ["inputs"] = inputs,
    };

    /// <summary>
    /// A link points at output slot 0 of the given node id, the only output this graph uses from
    /// any node.
    /// </summary>
    private static JsonArray Link(string id) => new() { id, 0 };

    private static void Require(IReadOnlySet<string> nodes, string name)
    {
        if (!nodes.Contains(name))
        {
            // The two GGUF loader classes get a hint about the GGUF node pack and precision tiers;
            // every other class gets a generic update message.
            var ggufHint = name is "UnetLoaderGGUF" or "CLIPLoaderGGUF"
                ? "当前生图引擎缺少 GGUF 节点（ComfyUI-GGUF）。请再点一次生成（会自动补齐），或到设置重新下载「生图引擎」，也可改用 FP8/BF16 档位。"
                : $"当前生图引擎缺少节点 {name}。请更新「生图引擎」运行时。";
            throw new System.InvalidOperationException(ggufHint);
        }
    }

    /// <summary>
    /// Searches diffusion_models, then unet, then the model root, each recursively. In a folder the
    /// first non-mmproj GGUF in enumeration order wins over any safetensors, and among safetensors
    /// the largest file is taken.
    /// </summary>
    private static string? FindUnet(string modelDir)
    {
        foreach (var sub in new[] { System.IO.Path.Combine(modelDir, "diffusion_models"), System.IO.Path.Combine(modelDir, "unet"), modelDir })
        {
            if (!System.IO.Directory.Exists(sub))
            {
                continue;
            }

            var gguf = System.IO.Directory.EnumerateFiles(sub, "*.gguf", System.IO.SearchOption.AllDirectories)
                .FirstOrDefault(f => !System.IO.Path.GetFileName(f).Contains("mmproj", System.StringComparison.OrdinalIgnoreCase));
            if (gguf is not null)
            {
                return gguf;
            }

            var safetensors = System.IO.Directory.EnumerateFiles(sub, "*.safetensors", System.IO.SearchOption.AllDirectories)
                .OrderByDescending(f => new System.IO.FileInfo(f).Length)
                .FirstOrDefault();
            if (safetensors is not null)
            {
                return safetensors;
            }
        }

        return null;
    }

    /// <summary>
    /// Same order with text_encoders and clip first. A file whose name contains vl, clip or one of
    /// the two version markers checked below is preferred, whether .gguf or .safetensors; otherwise
    /// the first remaining file is used.
    /// </summary>
    private static string? FindClip(string modelDir)
    {
        foreach (var sub in new[] { System.IO.Path.Combine(modelDir, "text_encoders"), System.IO.Path.Combine(modelDir, "clip"), modelDir })
        {
            if (!System.IO.Directory.Exists(sub))
            {
                continue;
            }

            // 排除 VAE 与 mmproj 视觉投影文件
            var clipFiles = System.Linq.Enumerable.Where(
                System.Linq.Enumerable.Where(
                    System.IO.Directory.EnumerateFiles(sub, "*.*", System.IO.SearchOption.AllDirectories),
                    f => f.EndsWith(".gguf", System.StringComparison.OrdinalIgnoreCase) || f.EndsWith(".safetensors", System.StringComparison.OrdinalIgnoreCase)),
                f => !System.IO.Path.GetFileName(f).Contains("mmproj", System.StringComparison.OrdinalIgnoreCase)
                    && !System.IO.Path.GetFileName(f).Contains("vae", System.StringComparison.OrdinalIgnoreCase)).ToList();
            var gguf = clipFiles.FirstOrDefault(f =>
            {
                var name = System.IO.Path.GetFileName(f);
                return name.Contains("vl", System.StringComparison.OrdinalIgnoreCase)
                    || name.Contains("clip", System.StringComparison.OrdinalIgnoreCase)
                    || name.Contains("qwen_2.5", System.StringComparison.OrdinalIgnoreCase)
                    || name.Contains("Qwen2.5", System.StringComparison.OrdinalIgnoreCase);
            });
            if (gguf is not null)
            {
                return gguf;
            }

            if (clipFiles.Count > 0)
            {
                return clipFiles[0];
            }
        }

        return null;
    }

    /// <summary>
    /// Only the vae folder and the root are searched, for names containing vae that end in
    /// .safetensors or .pt; the first such file in enumeration order wins.
    /// </summary>
    private static string? FindVae(string modelDir)
    {
        foreach (var sub in new[] { System.IO.Path.Combine(modelDir, "vae"), modelDir })
        {
            if (!System.IO.Directory.Exists(sub))
            {
                continue;
            }

            var vae = System.IO.Directory.EnumerateFiles(sub, "*vae*", System.IO.SearchOption.AllDirectories)
                .FirstOrDefault(f => f.EndsWith(".safetensors", System.StringComparison.OrdinalIgnoreCase)
                    || f.EndsWith(".pt", System.StringComparison.OrdinalIgnoreCase));
            if (vae is not null)
            {
                return vae;
            }
        }

        return null;
    }

    /// <summary>
    /// The two GGUF flags pick between the GGUF and standard loader classes in Build; MmprojName is
    /// null unless a GGUF encoder found or produced one.
    /// </summary>
    public sealed record WeightFiles(
        string UnetName,
        bool UnetGguf,
        string ClipName,
        bool ClipGguf,
        string VaeName,
        string? MmprojName = null);
}
