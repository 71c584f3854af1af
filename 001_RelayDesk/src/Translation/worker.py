"""RelayDesk local translation worker.

Speaks JSON lines on stdin/stdout. The first line out is {"ready": true, "languageCodes": [...]},
the languages the detector knows. Then each request gets one reply line:
  {"detect": true, "texts": [...]}   -> {"languages": [code or null, ...]}
  {"target": "de", "texts": [...]}   -> {"translations": [text or null, ...]}
Detection uses py3langid; translation uses the MADLAD-400 CTranslate2 model in the folder given
as the first argument, loaded on the first translation request.
"""
import json
import os
import sys

from py3langid.langid import MODEL_FILE, LanguageIdentifier

identifier = LanguageIdentifier.from_pickled_model(MODEL_FILE, norm_probs=True)
model_folder = sys.argv[1] if len(sys.argv) > 1 else "."
translator = None
tokenizer = None


def detect(text):
    if not any(character.isalpha() for character in text):
        return "zxx"
    language, probability = identifier.classify(text)
    return language if probability >= 0.5 else None


def translate(target, texts):
    global translator, tokenizer
    if translator is None:
        import ctranslate2
        import sentencepiece

        translator = ctranslate2.Translator(model_folder, device="cpu", compute_type="int8",
                                            inter_threads=1, intra_threads=max(1, (os.cpu_count() or 2) // 2))
        tokenizer = sentencepiece.SentencePieceProcessor(model_file=os.path.join(model_folder, "spiece.model"))
    # MADLAD picks the output language from a "<2xx>" token in front of the source text.
    batch = [tokenizer.encode(f"<2{target}> {text}", out_type=str) for text in texts]
    results = translator.translate_batch(batch, max_decoding_length=512, beam_size=2)
    return [tokenizer.decode(result.hypotheses[0]) or None for result in results]


def answer(request):
    texts = [str(text) for text in request.get("texts") or []]
    if request.get("detect"):
        return {"languages": [detect(text) for text in texts]}
    target = str(request.get("target") or "")
    if not target.replace("-", "").replace("_", "").isalnum():
        return {"error": "unknown target"}
    return {"translations": translate(target, texts)}


def main():
    print(json.dumps({"ready": True, "languageCodes": list(identifier.nb_classes)}), flush=True)
    for line in sys.stdin:
        if not line.strip():
            continue
        try:
            reply = answer(json.loads(line))
        except (ValueError, RuntimeError, OSError) as error:
            reply = {"error": str(error)}
        print(json.dumps(reply, ensure_ascii=False), flush=True)


if __name__ == "__main__":
    main()
