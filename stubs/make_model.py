#!/usr/bin/python3
# Stand-in for the real model/ folder of MatchaWorker (a 16 kHz Chinese+English Matcha model and the
# 16 kHz Vocos vocoder, which can't be had here). It writes a tiny set with the same file names that the
# real sherpa-onnx library loads and runs: the library's own front end turns text into tokens through
# lexicon.txt, and its own inverse STFT turns the vocoder's output into samples. The voice is noise-like.
# Usage: /usr/bin/python3 stubs/make_model.py FOLDER  (writes FOLDER/model)
import glob, os, struct, sys
import numpy as np
from onnx import TensorProto, helper, numpy_helper, save

WORDS = "语音播报已开启试听当前门店正常您有新的订单请取餐号已经完成"
MELS, FRAMES, N_FFT, HOP = 80, 5, 256, 64
BINS = N_FFT // 2 + 1
out = os.path.join(sys.argv[1], "model")
os.makedirs(out, exist_ok=True)
rng = np.random.default_rng(7)

def write(name, text):
    with open(os.path.join(out, name), "w", encoding="utf-8") as f:
        f.write(text)

chars = sorted(set(WORDS))
write("tokens.txt", "  0\n, 1\n. 2\n" + "".join("u%x %d\n" % (ord(c), i + 3) for i, c in enumerate(chars)))
write("lexicon.txt", "".join("%s u%x\n" % (c, ord(c)) for c in chars))

def model(path, nodes, inputs, outputs, weights, meta):
    graph = helper.make_graph(nodes, "stand-in", inputs, outputs, [numpy_helper.from_array(v, k) for k, v in weights.items()])
    m = helper.make_model(graph, opset_imports=[helper.make_opsetid("", 13)])
    m.ir_version = 7
    helper.set_model_props(m, {k: str(v) for k, v in meta.items()})
    save(m, os.path.join(out, path))

# Acoustic model: one embedding per token id, held for FRAMES frames, scaled by noise and length.
model("model-steps-3.onnx", [
    helper.make_node("Gather", ["embedding", "x"], ["e"]),
    helper.make_node("Mul", ["noise_scale", "length_scale"], ["scale"]),
    helper.make_node("Mul", ["e", "scale"], ["es"]),
    helper.make_node("Unsqueeze", ["es", "two"], ["e4"]),
    helper.make_node("Tile", ["e4", "repeats"], ["tiled"]),
    helper.make_node("Reshape", ["tiled", "shape"], ["frames"]),
    helper.make_node("Transpose", ["frames"], ["mel"], perm=[0, 2, 1]),
], [helper.make_tensor_value_info("x", TensorProto.INT64, [1, "N"]),
    helper.make_tensor_value_info("x_length", TensorProto.INT64, [1]),
    helper.make_tensor_value_info("noise_scale", TensorProto.FLOAT, [1]),
    helper.make_tensor_value_info("length_scale", TensorProto.FLOAT, [1])],
   [helper.make_tensor_value_info("mel", TensorProto.FLOAT, [1, MELS, "T"])],
   {"embedding": rng.standard_normal((len(chars) + 3, MELS)).astype(np.float32),
    "two": np.array([2], np.int64), "repeats": np.array([1, 1, FRAMES, 1], np.int64),
    "shape": np.array([1, -1, MELS], np.int64)},
   {"sample_rate": 16000, "n_speakers": 1, "use_eos_bos": 0, "pad_id": 0, "voice": "zh en-us"})

# Vocoder: magnitude and phase of each STFT bin are linear maps of the mel frame.
def projection(name, weight, op):
    return [helper.make_node("MatMul", ["frames", weight], [name + "_t"]), helper.make_node(op, [name + "_t"], [name + "_a"]),
            helper.make_node("Transpose", [name + "_a"], [name], perm=[0, 2, 1])]

model("vocos-16khz-univ.onnx",
      [helper.make_node("Transpose", ["mels"], ["frames"], perm=[0, 2, 1])] + projection("mag", "w_mag", "Sigmoid")
      + projection("x", "w_phase", "Cos") + projection("y", "w_phase", "Sin"),
      [helper.make_tensor_value_info("mels", TensorProto.FLOAT, [1, MELS, "T"])],
      [helper.make_tensor_value_info(n, TensorProto.FLOAT, [1, BINS, "T"]) for n in ("mag", "x", "y")],
      {"w_mag": (rng.standard_normal((MELS, BINS)) * 0.1).astype(np.float32),
       "w_phase": rng.standard_normal((MELS, BINS)).astype(np.float32)},
      {"model_type": "vocos", "n_fft": N_FFT, "hop_length": HOP, "win_length": N_FFT, "center": 1,
       "normalized": 0, "window_type": "hann", "pad_mode": "reflect"})

# Rule FSTs: OpenFst vector FSTs with standard arcs; one state, start and final, with i:i for each byte, so
# text passes unchanged.
def fst_string(s):
    return struct.pack("<i", len(s)) + s.encode()

identity = (struct.pack("<i", 2125659606) + fst_string("vector") + fst_string("standard")
            + struct.pack("<iiQqqq", 2, 0, 0x825A810003, 0, 1, 0)
            + struct.pack("<fq", 0.0, 255) + b"".join(struct.pack("<iifi", b, b, 0.0, 0) for b in range(1, 256)))
for name in ("phone-zh.fst", "date-zh.fst", "number-zh.fst"):
    with open(os.path.join(out, name), "wb") as f:
        f.write(identity)

link = os.path.join(out, "espeak-ng-data")
if not os.path.exists(link):
    os.symlink(glob.glob("/usr/lib/*/espeak-ng-data")[0], link)
