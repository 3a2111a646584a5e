/*
 * Holds the installer's display text in four languages and picks one for the user. Each
 * SetupLanguage keeps one string per Copy member, in the enum's declared order, so Get can index
 * the array by the enum's numeric value. The static constructor builds every language once, and
 * Default then matches the UI culture's two-letter code against those entries.
 */
using System;
using System.Globalization;
using System.Linq;

internal sealed class SetupLanguage {
	public readonly string Code;
	private readonly string name;
	/// <summary>
	/// One string per Copy member, where index i belongs to the member whose value is i.
	/// </summary>
	private readonly string[] copy;

	/// <summary>
	/// Order matters: Default falls back to the entry at index 1, which is English.
	/// </summary>
	public static readonly SetupLanguage[] Options;

	private SetupLanguage(string code, string name, params string[] copy) {
		// Rejects an array of the wrong length, so a Copy value can never index past the end or
		// reach the wrong language's text. Because this runs inside the static constructor, a
		// mismatch surfaces as a TypeInitializationException on first use of the class.
		if (copy.Length != Enum.GetValues(typeof(Copy)).Length) throw new ArgumentException("Missing setup copy", "copy");
		Code = code;
		this.name = name;
		this.copy = copy;
	}

	/// <summary>
	/// Entries that contain {0} need a value; for example, Get(Copy.FolderResult, @"C:\App") in
	/// English gives "Install folder: C:\App".
	/// </summary>
	public string Get(Copy key, params object[] values) {
		string value = copy[(int)key];
		// With no values the raw string is returned, so a caller that forgets the argument sees a
		// literal {0}.
		return values.Length == 0 ? value : string.Format(value, values);
	}

	/// <summary>
	/// Returns the language's own name, so a list holding these objects shows each name in its own
	/// script.
	/// </summary>
	public override string ToString() {
		return name;
	}

	public static SetupLanguage Default() {
		// Both zh-CN and zh-TW report "zh", so either one gets the Simplified Chinese text.
		string code = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
		// An unmatched culture such as "fr" or "de" finds nothing and gets English.
		return Options.FirstOrDefault(item => item.Code == code) ?? Options[1];
	}

	static SetupLanguage() {
		Options = new[] {
			new SetupLanguage("zh", "简体中文", "VelraZo 安装程序", "Lorvenor｜全球首家专注于机箱专用全息组件研发与制造的公司", "版本 {0}", "安装目录", "浏览…", "选择 VelraZo 的安装目录", "创建桌面快捷方式", "安装后也可从 Windows 开始菜单打开 VelraZo。", "安装", "正在安装 VelraZo…", "安装目录：{0}", "桌面快捷方式：{0}", "已创建", "未创建", "安装完成。请重启 Windows 后使用。", "安装完成。可从桌面或开始菜单打开 VelraZo。", "安装完成。请从开始菜单打开 VelraZo。", "完成", "日志：{0}", "另一项 Windows 安装或卸载正在运行（1618）。如果反复报错，请保存工作并重启后再试。", "Windows 无法写入回滚文件（1926）。请使用系统盘上的独立目录；如果旧版卸载仍报错，请先重启。", "Windows Installer 返回 {0}。", "请输入本地磁盘上的完整目录。", "请选择磁盘下的一个文件夹。", "该目录已安装 SpinDisplay。请选择另一个文件夹。", "安装包文件缺失。", "无法启动或完成安装。", "覆盖安装", "将重新安装此版本的程序文件，继续使用当前目录。", "安装结束后仍缺少程序文件。", "程序已安装，但快捷方式与所选设置不一致。"),
			new SetupLanguage("en", "English", "VelraZo Setup", "Lorvenor | The world’s first company dedicated to developing and manufacturing holographic components for PC cases", "Version {0}", "Install folder", "Browse…", "Choose the VelraZo installation folder", "Create a desktop shortcut", "You can also open VelraZo from the Windows Start menu.", "Install", "Installing VelraZo…", "Install folder: {0}", "Desktop shortcut: {0}", "Created", "Not created", "Installation complete. Restart Windows before use.", "Installed. Open VelraZo from the desktop or Start menu.", "Installed. Open VelraZo from the Start menu.", "Finish", "Log: {0}", "Another Windows installation or removal is running (1618). If errors keep appearing, save your work and restart Windows before trying again.", "Windows could not write rollback files (1926). Choose a dedicated folder on the system drive. If removal of the old version keeps failing, restart first.", "Windows Installer returned {0}.", "Enter a full folder path on a local drive.", "Choose a folder below the root of the drive.", "SpinDisplay is already installed in that folder. Choose another folder.", "The installation payload is missing.", "Could not start or complete installation.", "Reinstall", "Reinstall this version in the existing folder.", "Some required application files are still missing.", "The app was installed, but the shortcuts do not match your selections."),
			new SetupLanguage("ja", "日本語", "VelraZo セットアップ", "Lorvenor｜PCケース専用ホログラム部品の開発・製造に特化した世界初の企業", "バージョン {0}", "インストール先", "参照…", "VelraZo のインストール先を選択してください", "デスクトップにショートカットを作成", "スタートメニューからも VelraZo を起動できます。", "インストール", "VelraZo をインストール中…", "インストール先：{0}", "デスクトップのショートカット：{0}", "作成済み", "作成なし", "完了しました。Windows を再起動してからご利用ください。", "完了しました。デスクトップまたはスタートメニューから起動できます。", "完了しました。スタートメニューから起動できます。", "完了", "ログ：{0}", "別のインストールまたはアンインストールを実行中です（1618）。エラーが続く場合は、作業を保存して Windows を再起動してください。", "ロールバック用ファイルを書き込めません（1926）。システムドライブ上の専用フォルダーを選択してください。削除エラーが続く場合は再起動してください。", "Windows Installer のエラー：{0}。", "ローカルドライブ上のフォルダーの完全なパスを入力してください。", "ドライブ直下ではなく、フォルダーを選択してください。", "このフォルダーには SpinDisplay がインストールされています。別のフォルダーを選択してください。", "インストールファイルが見つかりません。", "インストールを開始または完了できませんでした。", "再インストール", "同じバージョンを現在のフォルダーに再インストールします。", "必要なプログラムファイルが不足しています。", "アプリはインストールされましたが、ショートカットが設定と一致しません。"),
			new SetupLanguage("ko", "한국어", "VelraZo 설치", "Lorvenor｜PC 케이스 전용 홀로그램 부품의 개발과 제조를 전문으로 하는 세계 최초의 기업", "버전 {0}", "설치 폴더", "찾아보기…", "VelraZo 설치 폴더를 선택하세요", "바탕 화면 바로 가기 만들기", "Windows 시작 메뉴에서도 VelraZo를 열 수 있습니다.", "설치", "VelraZo를 설치하는 중…", "설치 폴더: {0}", "바탕 화면 바로 가기: {0}", "만듦", "만들지 않음", "설치가 완료되었습니다. Windows를 다시 시작하세요.", "설치가 완료되었습니다. 바탕 화면 또는 시작 메뉴에서 열 수 있습니다.", "설치가 완료되었습니다. 시작 메뉴에서 열 수 있습니다.", "완료", "로그: {0}", "다른 설치 또는 제거가 진행 중입니다(1618). 오류가 반복되면 작업을 저장하고 Windows를 다시 시작하세요.", "롤백 파일을 쓸 수 없습니다(1926). 시스템 드라이브의 전용 폴더를 선택하세요. 기존 설치 제거 오류가 계속되면 먼저 다시 시작하세요.", "Windows Installer 오류: {0}.", "로컬 드라이브의 전체 폴더 경로를 입력하세요.", "드라이브 아래에 있는 폴더를 선택하세요.", "이 폴더에 SpinDisplay가 설치되어 있습니다. 다른 폴더를 선택하세요.", "설치 파일이 없습니다.", "설치를 시작하거나 완료할 수 없습니다.", "다시 설치", "현재 폴더에 같은 버전을 다시 설치합니다.", "필수 프로그램 파일이 누락되었습니다.", "앱은 설치되었지만 바로 가기가 선택한 설정과 일치하지 않습니다.")};
	}
}

/// <summary>
/// Declared order is the lookup index for every language array. A new member must get a string at
/// the same position in all four languages, or the constructor check throws.
/// </summary>
internal enum Copy {
	Title,
	Brand,
	/// <summary>
	/// Version, FolderResult, DesktopResult, Log and Error hold a {0} placeholder and are meant to
	/// be passed one value through Get.
	/// </summary>
	Version,
	Folder,
	Browse,
	BrowsePrompt,
	Desktop,
	Ready,
	Install,
	Working,
	FolderResult,
	DesktopResult,
	Created,
	Skipped,
	Restart,
	CompleteDesktop,
	Complete,
	Finish,
	Log,
	Busy,
	Rollback,
	Error,
	InvalidPath,
	RootPath,
	OtherApp,
	Missing,
	Unexpected,
	Reinstall,
	ReinstallReady,
	MissingFiles,
	ShortcutMismatch
}
