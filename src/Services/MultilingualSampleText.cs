/*
 * Supplies a preview sentence for a text-to-speech voice in many languages. A static dictionary
 * maps lowercase language tags, some with a region and some bare base codes, to a template with a
 * single {0} slot. GetSampleText picks a template by the exact tag first, then by the base code
 * parsed from the tag, and finally falls back to English, formatting the voice name into the
 * chosen template. Nothing in this code changes the dictionary after it is built, and no setup is
 * needed before calling.
 */
using System;
using System.Collections.Generic;

namespace BrinoRex.Core.Services
{
    /// <summary>
    /// Keys are all lowercase so that the lowercased tag in GetSampleText can find them. Regional
    /// entries such as zh-cn, zh-hk and zh-tw sit beside the base zh and the three-letter yue and
    /// cmn. Because exact matches are tried first, a regional entry wins over its base code. The
    /// readonly modifier fixes only the reference: the dictionary itself stays mutable and uses the
    /// default case-sensitive comparer. Each template holds one {0} placeholder and no other brace,
    /// which string.Format relies on; a stray brace would make it throw FormatException.
    /// </summary>
    public static class MultilingualSampleText
    {
        // 各语言的语音合成示例文本，{0} 为语音名称
        public static readonly Dictionary<string, string> TtsSampleTextMap = new()
        {
            {"zh-cn", "你好，我是{0}。这是中文语音合成的一个例子。"}, // 简体中文
            {"cmn", "你好，我是{0}。这是中文语音合成的一个例子。"},   // 简体中文 - Autonym: 中文(普通话，中国大陆)
            {"zh-hk", "你好，我係{0}。這是中文語音合成嘅一個例子。"}, // 繁體中文 (香港)
            {"yue", "你好，我係{0}。這是中文語音合成嘅一個例子。"},   // 繁體中文 (香港) - Autonym: 粵語（繁體，中國香港）
            {"zh-tw", "你好，我是{0}。這是中文語音合成的一個例子。"}, // 繁體中文 (台灣)
            {"af", "Hallo, ek is {0}. Dit is 'n voorbeeld van spraaksintese in Afrikaans."}, // 南非荷兰语 (Afrikaans)
            {"am", "ሰላም፣ ይህ {0} ነው። ይህ በአማርኛ የንግግር ውህደት ምሳሌ ነው።"}, // 阿姆哈拉语 (Amharic, Ethiopia)
            {"ar", "مرحبًا، أنا {0}. هذا مثال على تحويل النص إلى كلام باللغة العربية."}, // 阿拉伯语 (Arabic)
            {"as", "নমস্কাৰ, এইটো {0}. এইটো অসমীয়া ভাষাত কথা সংশ্লেষণৰ এটা উদাহৰণ।"}, // 阿萨姆语
            {"az", "Salam, bu {0} -dır. Bu, Azərbaycan dilində nitq sintezinin nümunəsidir."}, // 阿塞拜疆语
            {"be", "Прывітанне, гэта {0}. Гэта прыклад сінтэзу маўлення па-беларуску."}, // 白俄罗斯语
            {"bg", "Здравейте, аз съм {0}. Това е пример за синтез на реч на български език."}, // 保加利亚语
            {"bn", "হ্যালো, এটি {0}। এটি বাংলায় স্পিচ সিন্থেসিসের একটি উদাহরণ।"}, // 孟加拉语
            {"bs", "Zdravo, ovo je {0}. Ovo je primjer sinteze govora na bosanskom jeziku."}, // 波斯尼亚语
            {"ca", "Hola, sóc {0}. Aquest és un exemple de síntesi de veu en català."}, // 加泰罗尼亚语
            {"ceb", "Kumusta, kini si {0}. Kini usa ka pananglitan sa synthesis sa sinultihan sa Cebuano."}, // 宿务语 (Cebuano, Philippines)
            {"co", "Bonghjornu, questu hè {0}. Questu hè un esempiu di sintesi di a voce in corsu."}, // 科西嘉语
            {"cs", "Ahoj, jsem {0}. Toto je príklad syntézy reči v češtine."}, // 捷克语
            {"cy", "Helo, dyma {0}. Dyma enghraifft o synthesis lleferydd yn y Gymraeg."}, // 威尔士语 (Welsh)
            {"da", "Hej, jeg er {0}. Dette er et eksempel på talesyntese på dansk."}, // 丹麦语
            {"de", "Hallo, ich bin {0}. Dies ist ein Beispiel für Sprachsynthese auf Deutsch."}, // 德语
            {"el", "Γεια σας, είμαι ο/η {0}. Αυτό είναι ένα παράδειγμα σύνθεσης ομιλίας στα Ελληνικά."}, // 希腊语
            {"en", "Hello, This is {0}. This is an example of speech synthesis in English."},
            {"es", "Hola, soy {0}. Este es un ejemplo de síntesis de voz en español."}, // 西班牙语
            {"et", "Tere, see on {0}. See on näide kõnesünteesist eesti keeles."}, // 爱沙尼亚语
            {"fa", "سلام، این {0} است. این یک نمونه از سنتز گفتار به زبان فارسی است."}, // 波斯语
            {"fi", "Hei, olen {0}. Tämä on esimerkki puhesynteesistä suomeksi."}, // 芬兰语
            {"fr", "Bonjour, je suis {0}. Ceci est un exemple de synthèse vocale en français."}, // 法语
            {"fy", "Hallo, dit is {0}. Dit is in foarbyld fan spraaksynthese yn it Frysk."}, // 弗里西亚语 (Frisian)
            {"ga", "Dia duit, is mise {0}. Seo sampla de shintéisiú urlabhra i nGaeilge."}, // 爱尔兰语 (Irish)
            {"gd", "Halo, 's e seo {0}. 'S e seo eisimpleir de cho-chur cainnte ann an Gàidhlig."}, // 苏格兰盖尔语 (Scottish Gaelic)
            {"gl", "Ola, son {0}. Este é un exemplo de síntese de voz en galego."}, // 加利西亚语
            {"gu", "હેલો, આ {0} છે. આ ગુજરાતીમાં સ્પીચ સિન્થેસિસનું ઉદાહરણ છે."}, // 古吉拉特语
            {"ha", "Sannu, wannan shine {0}. Wannan shine misalin tsarin magana a cikin Hausa."}, // 豪萨语 (Hausa)
            {"haw", "Aloha, ʻo wau nō ʻo {0}. He laʻana kēia o ka hoʻopuka leo ʻana ma ka ʻōlelo Hawaiʻi."}, // 夏威夷语 (Hawaiian, USA)
            {"he", "שלום, אני {0}. זהו דוגמה לסינתזת דיבור בעברית."}, // 希伯来语
            {"hi", "नमस्ते, यह {0} है। यह हिंदी में वाक् संश्लेषण का एक उदाहरण है।"}, // 印地语
            {"hr", "Bok, ovo je {0}. Ovo je primjer sinteze govora na hrvatskom jeziku."}, // 克罗地亚语
            {"hu", "Helló, ez {0}. Ez egy példa a beszédszintézisre magyarul."}, // 匈牙利语
            {"hy", "Բարեւ ձեզ, սա {0} է։ Սա հայերենով խոսքի սինթեզի օրինակ է։"}, // 亚美尼亚语
            {"id", "Halo, ini {0}. Ini adalah contoh sintesis ucapan dalam bahasa Indonesia."}, // 印尼语
            {"ig", "Ndewo, nke a bụ {0}. Nke a bụ ihe atụ nke mgbasaozi na Igbo."}, // 伊博语 (Igbo, Nigeria)
            {"is", "Halló, þetta er {0}. Þetta er dæmi um raddmyndun á íslensku."}, // 冰岛语 (Icelandic)
            {"it", "Ciao, sono {0}. Questo è un esempio di sintesi vocale in italiano."}, // 意大利语
            {"ja", "こんにちは、私は{0}です。これは日本語の音声合成の例です。"}, // 日语
            {"jv", "Halo, iki {0}. Iki conto sintesis swara ing basa Jawa."}, // 爪哇语 (Javanese)
            {"ka", "გამარჯობა, ეს {0} არის. ეს არის ქართული ენის მეტყველების სინთეზის ნიმუში."}, // 格鲁吉亚语
            {"kk", "Сәлем, бұл {0}. Бұл қазақ тіліндегі сөйлеу синтезінің үлгісі."}, // 哈萨克语
            {"km", "សួស្តី នេះគឺជា {0}។ នេះគឺជាឧទាហរណ៍នៃការសំយោគសុន្ទរកថាជាភាសាខ្មែរ។"}, // 高棉语 (Khmer)
            {"kn", "ಹಲೋ, ಇದು {0}. ಇದು ಕನ್ನಡ ಭಾಷೆಯಲ್ಲಿ ಭಾಷಣ ಸಂಶ್ಲೇಷಣೆಯ ಒಂದು ಉದಾಹರಣೆಯಾಗಿದೆ."}, // 卡纳达语
            {"ko", "안녕하세요, 저는 {0}입니다. 이것은 한국어 음성 합성의 예입니다."}, // 韩语
            {"ku", "Silav, ev {0} e. Ev nimûneyeke senteza axaftinê bi kurdî ye."}, // 库尔德语
            {"ky", "Салам, бул {0}. Бул кыргыз тилиндеги сүйлөө синтезинин үлгүсү."}, // 吉尔吉斯语
            {"lo", "ສະບາຍດີ, ນີ້ແມ່ນ {0}. ນີ້ແມ່ນຕົວຢ່າງຂອງການສັງເຄາະສຽງເວົ້າໃນພາສາລາວ."}, // 老挝语 (Lao)
            {"lt", "Labas, čia {0}. Tai yra kalbos sintezės pavyzdys lietuvių kalba."}, // 立陶宛语
            {"lv", "Sveiki, šis ir {0}. Šis ir runas sintēzes piemērs latviešu valodā."}, // 拉脱维亚语
            {"mg", "Salama, izaho ity {0}. Ity misy ohatra iray amin'ny fampifangaroana lahateny amin'ny teny Malagasy."}, // 马达加斯加语 (Malagasy, Madagascar)
            {"mi", "Kia ora, ko {0} tēnei. He tauira tēnei o te whakakao reo i te reo Māori."}, // 毛利语 (Māori, New Zealand)
            {"mk", "Здраво, ова е {0}. Ова е пример за синтеза на говор на македонски јазик."}, // 马其顿语
            {"ml", "ഹലോ, ഇത് {0} ആണ്. ഇത് മലയാളത്തിലെ സ്പീച്ച് സിന്തസിസിന്റെ ഒരു ഉദാഹരണമാണ്."}, // 马拉雅拉姆语
            {"mn", "Сайн байна уу, энэ бол {0}. Энэ бол монгол хэл дээрх яриа синтезийн жишээ юм."}, // 蒙古语 (Mongolian)
            {"mr", "नमस्कार, हा {0} आहे. हा मराठीतील वाचा संश्लेषणाचा एक उदाहरण आहे."}, // 马拉地语
            {"ms", "Helo, ini {0}. Ini adalah contoh sintesis pertuturan dalam bahasa Melayu."}, // 马来语
            {"mt", "Bongu, jien {0}. Dan huwa eżempju ta' sinteżi tad-diskors bil-Malti."}, // 马耳他语 (Maltese)
            {"my", "မင်္ဂလာပါ၊ ဒါက {0} ပါ။ ဒါက မြန်မာဘာသာနဲ့ စကားပြော ပေါင်းစပ်မှု ဥပမာ တစ်ခုပါ။"}, // 缅甸语 (Burmese)
            {"ne", "नमस्कार, यो {0} हो। यो नेपालीमा बोली संश्लेषणको उदाहरण हो।"}, // 尼泊尔语
            {"nl", "Hallo, dit is {0}. Dit is een voorbeeld van spraaksynthese in het Nederlands."}, // 荷兰语
            {"no", "Hei, dette er {0}. Dette er et eksempel på talesyntese på norsk."}, // 挪威语
            {"ny", "Moni, ine ndi {0}. Ichi ndi chitsanzo cha kaphatikizidwe ka mawu mu Chichewa."}, // 切瓦语 (Chichewa/Nyanja, Malawi)
            {"pa", "ਸਤਿ ਸ੍ਰੀ ਅਕਾਲ, ਇਹ {0} ਹੈ। ਇਹ ਪੰਜਾਬੀ ਵਿੱਚ ਭਾਸ਼ਣ ਸੰਸਲੇਸ਼ਣ ਦੀ ਇੱਕ ਉਦਾਹਰਨ ਹੈ।"}, // 旁遮普语
            {"pl", "Cześć, jestem {0}. To jest przykład syntezy mowy w języku polskim."}, // 波兰语
            {"ps", "سلام، دا {0} دی. دا په پښتو کې د وینا ترکیب یوه بیلګه ده."}, // 普什图语
            {"pt", "Olá, eu sou {0}. Este é um exemplo de síntese de voz em português."}, // 葡萄牙语
            {"qu", "Allillanchu, kay {0}. Kay huk rimay rurayninapi rimasqap unanchanam."}, // 克丘亚语
            {"ro", "Bună, sunt {0}. Acesta este un exemplu de sinteză vocală în limba română."}, // 罗马尼亚语
            {"ru", "Привет, я {0}. Это пример синтеза речи на русском языке."}, // 俄语
            {"sd", "سلام، هي {0} آهي. هي سنڌي ۾ تقرير جي جوڙجڪ جو هڪ مثال آهي."}, // 信德语
            {"si", "ආයුබෝවන්, මේ {0}. මේ සිංහල භාෂාවෙන් කථන සංස්ලේෂණයේ උදාහරණයකි."}, // 僧伽罗语 (斯里兰卡)
            {"sk", "Ahoj, toto je {0}. Toto je príklad syntézy reči v slovenčine."}, // 斯洛伐克语
            {"sl", "Pozdravljeni, to je {0}. To je primer sinteze govora v slovenščini."}, // 斯洛文尼亚语
            {"so", "Mahad sanid, kani waa {0}. Tani waa tusaale isku-darka hadalka af Soomaali."}, // 索马里语 (Somali, Somalia)
            {"sq", "Përshëndetje, unë jam {0}. Ky është një shembull i sintezës së të folurit në gjuhën shqipe."}, // 阿尔巴尼亚语
            {"sr", "Здраво, ја сам {0}. Ово је пример синтезе говора на српском језику."}, // 塞尔维亚语
            {"su", "Wilujeng sonten, ieu {0}. Ieu conto tina sintésis ucapan dina basa Sunda."}, // 巽他语 (Sundanese, Indonesia)
            {"sv", "Hej, det här är {0}. Detta är ett exempel på talsyntes på svenska."}, // 瑞典语
            {"sw", "Habari, mimi ni {0}. Huu ni mfano wa usanisi wa usemi kwa Kiswahili."}, // 斯瓦希里语 (Swahili)
            {"ta", "வணக்கம், இது {0}. இது தமிழில் பேச்சு தொகுப்பின் ஒரு எடுத்துக்காட்டு."}, // 泰米尔语
            {"te", "హలో, ఇది {0}. ఇది తెలుగులో ప్రసంగ సంశ్లేషణ యొక్క ఉదాహరణ."}, // 泰卢固语
            {"tg", "Салом, ин {0} аст. Ин намунаи синтези нутқ бо забони тоҷикӣ аст."}, // 塔吉克语
            {"th", "สวัสดี นี่คือ {0} นี่คือตัวอย่างของการสังเคราะห์เสียงพูดภาษาไทย"}, // 泰语
            {"tl", "Kamusta, ako ay si {0}. Ito ay isang halimbawa ng speech synthesis sa Tagalog."}, // 菲律宾语 (塔加洛语)
            {"tr", "Merhaba, ben {0}. Bu bir Türkçe konuşma sentezi örneğidir."}, // 土耳其语
            {"uk", "Привіт, це {0}. Це приклад синтезу мовлення українською мовою."}, // 乌克兰语
            {"ur", "ہیلو، یہ {0} ہے۔ یہ اردو میں تقریر کی ترکیب کا ایک مثال ہے۔"}, // 乌尔都语 (巴基斯坦)
            {"uz", "Salom, men {0} man. Bu oʻzbek tilidagi nutq sintezi namunasidir."}, // 乌兹别克语
            {"vi", "Xin chào, đây là {0}. Đây là một ví dụ về tổng hợp giọng nói bằng tiếng Việt."}, // 越南语
            {"xh", "Molo, ndingu {0}. Le yimizekelo yokwenziwa kwentetho ngesiXhosa."}, // 科萨语 (Xhosa, South Africa)
            {"yi", "העלא, דאָס איז {0}. דאָס איז אַ בייַשפּיל פון רייד סינטעז אין ייִדיש."}, // 意第绪语 (Yiddish)
            {"yo", "Ẹ n lẹ o, èmi ni {0}. Èyí jẹ́ àpẹẹrẹ sísọ ọ̀rọ̀ ní èdè Yorùbá."}, // 约鲁巴语
            {"zu", "Sawubona, lo ngu-{0}. Lesi yisibonelo sokusungulwa kwenkulumo ngesiZulu."}, // 祖鲁语 (Zulu, South Africa)
            {"zh", "你好，我是{0}。这是中文语音合成的一个例子。"} // 中文
        };

        /// <summary>
        /// Always returns a formatted sentence, never null. voiceName replaces {0}, and with the
        /// default empty string the slot simply vanishes, so the English template yields "Hello,
        /// This is ." followed by the rest. A null voiceName also formats as empty, because
        /// string.Format renders null arguments as empty strings. Example: GetSampleText("ZH-TW",
        /// "Voice1") lowercases the tag to zh-tw, finds the exact entry, and returns the Taiwan
        /// template with Voice1 inserted.
        /// </summary>
        public static string GetSampleText(string langTag, string voiceName = "")
        {
            // Null, empty or whitespace-only tags are treated as English, so the code below never
            // lowercases or parses a null string.
            if (string.IsNullOrWhiteSpace(langTag))
                langTag = "en";

            // Invariant lowercasing keeps the lookup independent of the device locale. Under a
            // Turkish culture, for instance, culture-sensitive lowercasing would turn "I" into a
            // dotless i and miss keys such as "id" or "it".
            string key = langTag.ToLowerInvariant();

            // 精确匹配（优先）
            if (TtsSampleTextMap.TryGetValue(key, out var text))
                return string.Format(text, voiceName);

            // 回退：按基础语言代码匹配
            var (baseTag, _) = Util.TtsVoiceUtil.ParseLangCode(langTag);
            // The fallback parses the original tag rather than the lowercased key and looks up the
            // result as returned, so it matches only when the parser yields a code spelled exactly
            // like a key. Example: "fr-CA" has no exact entry, so if its parsed base code is "fr",
            // the French template is used. A null base code goes straight to English.
            if (baseTag != null && TtsSampleTextMap.TryGetValue(baseTag, out text))
                return string.Format(text, voiceName);

            // The last resort indexes "en" directly. The entry exists in the initializer, but the
            // public dictionary is mutable, so removing that key elsewhere would make this line
            // throw KeyNotFoundException instead of returning text.
            return string.Format(TtsSampleTextMap["en"], voiceName);
        }
    }
}
