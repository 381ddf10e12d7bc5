namespace WindowPin.Services;

/// <summary>The program's version and the privacy and terms texts shown in About.</summary>
public static class LegalText
{
    /// <summary>Major.Minor.Build of this assembly, e.g. "1.0.0" (what IsNewer and the updater compare).</summary>
    public static string Version { get; } = MakeVersion();

    static string MakeVersion()
    {
        var v = typeof(LegalText).Assembly.GetName().Version ?? new Version(0, 0, 0);
        return $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
    }

    public static string Privacy(string lang) => lang == "ko" ? PrivacyKo : PrivacyEn;
    public static string Terms(string lang) => lang == "ko" ? TermsKo : TermsEn;

    // Keep these in step with NewsService (what is sent, when) and NoteStore (what is kept).
    const string PrivacyEn = """
        What WindowPin keeps
        - Your notes (notes.json) and settings (settings.json), as JSON in its data folder on this computer. The About tab shows the folder.
        - Rolling backups of both in the "backups" folder inside it (at most one every 20 minutes, the newest 30 kept), and the last fetched news in news.json.
        - If you choose a backup folder: a copy of your notes and settings there every few hours (the newest 30 kept). If you export notes: a file where you choose.
        - With a team licence and a shared folder: a log of shared note changes in that folder.
        - To match notes to windows it reads window titles, program names and, for browsers, the site in the address bar. This stays on the computer.

        What WindowPin sends, and when
        News, events and the version check go to the service address in its settings (ApiBase). Your notes, their text and window titles are never sent.
        - News (setting "Receive news and notices"): shortly after start and then every few hours, it fetches the notice feed, telling the service your language and WindowPin's version.
        - Usage events (also "Receive news and notices"): on the first start, on days 1, 7 and 30 of use, on the first note pinned to a window, and when you dismiss a notice. Each carries a random id made on this computer, your language and the version.
        - Version check (setting "Check for updates automatically"): shortly after start and then once a day, and when you press "Check now", it asks for the newest version.
        - An update is downloaded only when you start it, from the address the version check named.
        Like any web request, each shows your IP address to the service. With both settings off, only "Check now" and an update you start still go out.

        Local API
        If "Local API" is on, programs you run on this computer can read and change notes through a local named pipe. It cannot be reached from the network.
        """;

    const string PrivacyKo = """
        WindowPin이 보관하는 것
        - 메모(notes.json)와 설정(settings.json). 이 컴퓨터의 데이터 폴더에 JSON으로 저장합니다. 폴더 위치는 정보 탭에 나옵니다.
        - 그 안의 "backups" 폴더에 두 파일의 백업(20분에 최대 한 번, 최근 30개 보관), 그리고 마지막으로 받은 소식(news.json).
        - 백업 폴더를 고르면: 몇 시간마다 그 폴더에 메모와 설정의 사본(최근 30개 보관). 메모를 내보내면: 내가 고른 곳에 파일 하나.
        - 팀 라이선스와 공유 폴더가 있으면: 그 폴더에 공유한 메모의 변경 기록.
        - 메모를 창에 맞추려고 창 제목, 프로그램 이름, 브라우저는 주소창의 사이트를 읽습니다. 이 정보는 컴퓨터 밖으로 나가지 않습니다.

        WindowPin이 보내는 것과 그 시점
        소식, 사용 이벤트, 버전 확인은 설정에 있는 서비스 주소(ApiBase)로 갑니다. 메모, 메모 내용, 창 제목은 보내지 않습니다.
        - 소식("소식과 공지 받기" 설정): 시작 직후와 그 뒤 몇 시간마다 공지 목록을 받아 옵니다. 이때 언어와 WindowPin 버전을 알립니다.
        - 사용 이벤트(역시 "소식과 공지 받기"): 처음 시작할 때, 사용 1일·7일·30일째, 처음으로 메모를 창에 붙였을 때, 공지를 닫을 때. 이 컴퓨터에서 만든 무작위 ID, 언어, 버전을 함께 보냅니다.
        - 버전 확인("업데이트 자동 확인" 설정): 시작 직후와 그 뒤 하루에 한 번, 그리고 "지금 확인"을 누를 때 최신 버전을 묻습니다.
        - 업데이트 파일은 내가 업데이트를 시작할 때만, 버전 확인이 알려 준 주소에서 내려받습니다.
        다른 웹 요청과 마찬가지로 서비스에 IP 주소가 보입니다. 두 설정을 모두 끄면 "지금 확인"과 내가 시작한 업데이트만 밖으로 연결합니다.

        로컬 API
        "로컬 API"가 켜져 있으면 이 컴퓨터에서 내가 실행한 프로그램이 로컬 이름 있는 파이프로 메모를 읽고 바꿀 수 있습니다. 네트워크에서는 접근할 수 없습니다.
        """;

    const string TermsEn = """
        Terms of use
        - WindowPin is provided as is, without any warranty. Its makers are not liable for lost notes or other damage from using it.
        - Your notes are yours. Keep your own backups of anything important; the backup settings help with that.
        - Team sharing needs a valid team licence key from the maker.
        - The news, version check and update services may change or stop at any time. WindowPin keeps working without them.
        - Using WindowPin means accepting these terms and the privacy text beside them.
        """;

    const string TermsKo = """
        이용약관
        - WindowPin은 있는 그대로 제공되며 어떠한 보증도 하지 않습니다. 사용 중 메모가 사라지거나 생긴 손해에 대해 만든 이는 책임지지 않습니다.
        - 메모는 사용자의 것입니다. 중요한 내용은 직접 백업해 두세요. 백업 설정이 도움이 됩니다.
        - 팀 공유에는 만든 이가 발급한 올바른 팀 라이선스 키가 필요합니다.
        - 소식, 버전 확인, 업데이트 서비스는 언제든 바뀌거나 멈출 수 있습니다. WindowPin은 이 서비스 없이도 동작합니다.
        - WindowPin을 쓰면 이 약관과 옆의 개인정보 처리방침에 동의하는 것으로 봅니다.
        """;
}
