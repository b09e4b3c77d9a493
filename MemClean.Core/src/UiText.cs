using System;
using System.Collections.Generic;
using System.Linq;

namespace MemClean.Core;

/// <summary>
/// UI 전용 한글 문자열을 한 곳에서 관리합니다.
/// 숫자 포맷팅(KB/MB/GB, 퍼센트)은 <see cref="CapacityFormatter"/>에 있으므로,
/// 이 클래스는 "사용자에게 보여 주는" 문구만 받아 둡니다.
/// </summary>
public static class UiText
{
    // --- 일반적인 것 (앱 전반에서 반복해서 쓰는 기본 문구) ---

    /// <summary>기본 앱 제목 (창 제목·트레이 도구 설명 등에서 공통으로 사용)</summary>
    public const string AppTitle = "MemClean";

    /// <summary>테두리 배지 · 트레이 메뉴 첫 줄 등에서 짧게 쓰는 약칭</summary>
    public const string AppBadgeShort = "MC";

    public const string NavDashboard = "현황";
    public const string NavProcesses = "프로그램";
    public const string NavHistory = "기록";
    public const string NavAutoClean = "자동 정리";

    /// <summary>관리자 권한 없이 실행 중일 때 배지에 표시</summary>
    public const string RoleStandardUser = "현재 권한: 일반";

    /// <summary>관리자 권한으로 상승한 상태일 때 배지에 표시</summary>
    public const string RoleAdministrator = "현재 권한: 관리자";

    /// <summary>하단 오프라인·로컬 전용 안내</summary>
    public const string FooterOfflineNotice = "인터넷 연결 없음 · 모든 기록은 이 기기 안에만 저장됩니다";

    // --- 요약 카드 / 게이지 ---

    public const string GaugeSubLabel = "메모리 사용률";
    public const string CleanNowButton = "지금 정리";
    public const string CleanBusyButton = "정리하고 3초 뒤 다시 재는 중…";
    public const string MeasuringPlaceholder = "측정 중…";

    /// <summary>값을 잴 수 없을 때 자리 표시자</summary>
    public const string UnavailableValue = "확인 안 됨";

    /// <summary>값이 아직 없음을 나타낼 때 쓰는 중립 문구</summary>
    public const string UnknownInfo = "정보 없음";

    /// <summary>운영체제 종류를 알아내지 못했을 때</summary>
    public const string UnknownPlatform = "알 수 없음";

    public const string CardUsedAndTotalTitle = "사용 중 / 전체 메모리";
    public const string CardCommitChargeLabel = "약속된 메모리 (커밋)";
    public const string CardCommitLimitLabel = "약속 한도";
    public const string CardCommitDesc = "윈도우가 프로그램들에 쓰라고 약속해 둔 메모리와 약속 한도";
    public const string CardStandbyTitle = "재사용 캐시 (대기 목록)";
    public const string CardCacheAndGuideTitle = "시스템 캐시 · 윈도우 핵심 (커널)";
    public const string WorkingSetGuideDesc =
        "안 쓰는 메모리 내려놓기 (작업 집합 비우기): 앱을 끄지 않고, 지금 안 쓰는 부분을 RAM 에서 내려놓게 합니다. " +
        "앱이 다시 쓰면 디스크에서 다시 읽어 와 잠깐 느릴 수 있습니다.";

    public const string CleanupResultLabel = "정리 결과";
    public const string NoCleanupYetLine = "아직 정리 기록이 없습니다.";

    // --- 대시보드 차트 ---

    public const string DashboardChartTitle = "지난 1시간 메모리 사용률";
    public const string DashboardChartThresholdHint = "붉은 점선은 자동 정리 시작 기준입니다";
    public const string ChartEmptyMessage = "아직 측정 기록이 없습니다.";
    public const string InitialStatusMeasuring = "실시간 메모리를 재고 있습니다.";
    public const string SelfMemoryMeasuringLine = "MemClean 자신: 측정 중…";

    // --- 프로세스 탭 (툴바·정렬·표) ---

    public const string ProcessSearchPlaceholder = "이름 또는 실행 파일 검색…";
    public const string SortByPrivateDesc = "정렬: 전용 메모리 큰 순";
    public const string SortByWorkingSetDesc = "정렬: RAM 사용 (작업 집합) 큰 순";
    public const string SortByDeltaDesc = "정렬: 30분 변화 큰 순";
    public const string SortByNameAsc = "정렬: 이름 가나다순";
    public const string SortByCountDesc = "정렬: 개수 많은 순";
    public const string ProcessContextMenuHint = "항목을 우클릭하면 정리·목록·자세히 기록 메뉴가 열립니다";
    public const string StopDetailRecordButton = "기록 멈추고 저장";

    public const string MenuTrimWorkingSet = "안 쓰는 메모리 내려놓기 (작업 집합 비우기)";
    public const string MenuCloseProcess = "닫기 (확인 창)…";
    public const string MenuToggleExclude = "정리 제외 목록에 넣기 / 빼기";
    public const string MenuToggleAutoClean = "자동 정리 목록에 넣기 / 빼기";
    public const string MenuDetailRecord = "자세히 기록 (1초 간격)";
    public const string MenuOpenFileLocation = "파일 위치 열기";

    public const string ColProgramName = "프로그램 이름";
    public const string ColExeFile = "실행 파일";
    public const string ColCount = "개수";
    public const string ColWorkingSet = "RAM 사용 (작업 집합)";
    public const string ColPrivateMemory = "전용 메모리";
    public const string ColDelta30Min = "30분 변화";
    public const string ColStatus = "상태";

    /// <summary>30분 전 기준점이 없는 항목의 증감 열 자리 표시</summary>
    public const string DeltaCollecting = "수집 중";

    public const string StatusLeakSuspect = "계속 늘어남";
    public const string StatusLeakSuspectFull = "계속 늘어남 (누수 의심)";
    public const string StatusExcluded = "정리 제외 목록";
    public const string StatusAutoCleanTarget = "자동 정리 목록";

    /// <summary>위험 표시(사유 있음)와 구별되는 기본 상태</summary>
    public const string StatusNormal = "정상";

    /// <summary>상태 열·우클릭 메뉴에서 붙이는 공통 접두 (뒤에 사유·이유 이어 붙임)</summary>
    public const string DoNotCleanPrefix = "정리 안 함: ";

    public const string SkipReasonSelf = "이 앱 자신";
    public const string SkipReasonForegroundApp = "지금 앞에 있는 앱";
    public const string SkipReasonExcludedList = "정리 제외 목록";
    public const string SkipReasonDwm = "화면을 그리는 윈도우 프로그램 (dwm)";
    public const string SkipReasonAudiodg = "소리를 내는 윈도우 프로그램 (audiodg)";
    public const string SkipReasonMemCompression = "압축된 메모리를 담아 두는 곳 (MemCompression)";
    public const string SkipReasonWindowsKernel = "윈도우 핵심 (커널)";

    // --- 기록 탭 ---

    public const string HistoryRangeLabel = "기간:";
    public const string RangeLast24Hours = "24시간";
    public const string RangeLast7Days = "7일";
    public const string RangeLast30Days = "30일";
    public const string OpenProfileButton = "프로필 파일 열기";
    public const string ExportJsonButton = "JSON 내보내기";
    public const string ExportCsvButton = "CSV 내보내기";
    public const string HistoryChartTitle = "메모리 사용률 기록 그래프 (최근 24시간은 측정값 그대로, 그 이전은 1분 평균)";
    public const string HistoryCleanupTableTitle = "정리 기록 표 (정리 직전과 3초 뒤 사용 가능 메모리를 비교한 결과)";

    public const string ColTime = "시각";
    public const string ColTrigger = "구분";
    public const string ColActions = "정리 방법";
    public const string ColBeforeAfter = "정리 전 → 3초 뒤";
    public const string ColFreed = "사용 가능 변화";
    public const string ColTargetsFailed = "대상 / 정리 못 함";

    // --- 읽기 전용 프로필 (기록 탭 상단) ---

    public const string ReadOnlyProfileBadge = "읽기 전용 프로필 보기";
    public const string ReadOnlyProfileNoMixNotice = "· 현재 PC 기록과 섞이지 않으며 데이터베이스에 쓰지 않습니다";
    public const string OpenAnotherProfileButton = "다른 프로필 파일 열기";
    public const string BackToPcHistoryButton = "내 PC 기록으로 돌아가기";
    public const string LabelPlatform = "플랫폼: ";
    public const string LabelDeviceModel = "기기 모델: ";
    public const string LabelOs = "운영체제: ";
    public const string LabelTotalMemory = "전체 메모리: ";

    public const string ProfileNoCleanupsMessage = "아직 정리 기록이 없습니다.";
    public const string ColAppOrProgramName = "앱 · 프로그램 이름";
    public const string ColPackageOrExe = "패키지 · 실행 파일";
    public const string ColLatestMemory = "마지막 메모리";
    public const string ColPeakMemory = "최대 메모리";
    public const string ColSampleCount = "기록 수";
    public const string ProfileChartDefaultTitle = "프로필 메모리 사용률";
    public const string ProfileChartNoSamples = "아직 측정 기록이 없습니다.";
    public const string ProfileIosEmptyProcessesHint = "이 프로필에는 앱별 메모리 기록이 없습니다 (iOS 는 다른 앱의 메모리를 알려 주지 않습니다).";
    public const string ProfileGeneralEmptyProcessesHint = "이 프로필에는 앱·프로그램별 메모리 기록이 없습니다.";
    public const string StatusReturnedToPcHistory = "현재 PC 메모리 기록 화면으로 돌아왔습니다.";

    public const string ProfileErrorDialogTitle = "프로필 파일을 열 수 없습니다";
    public const string ConfirmButton = "확인";
    public const string CancelButton = "취소";

    // --- 자동 정리 탭 ---

    public const string AutoCleanSectionTitle = "자동 정리 조건 및 방법";
    public const string AutoCleanEnableCheck = "자동 정리 사용 (기본 꺼짐)";
    public const string RuleThresholdLabel = "자동 정리 시작 기준 (사용률)";
    public const string RuleThresholdUnit = "% 이상";
    public const string RuleDurationLabel = "넘은 채 이어진 시간 (분)";
    public const string RuleDurationUnitZero = "분 (재자마자)";
    public const string RuleDurationUnitContinued = "분 넘게 이어지면";
    public const string RuleCooldownLabel = "쉬는 시간 (쿨다운)";
    public const string RuleCooldownUnit = "분";
    public const string CleanMethodsSectionTitle = "정리 방법 선택";
    public const string CheckTrimWorkingSets = "안 쓰는 메모리 내려놓기 (작업 집합 비우기)";
    public const string CheckPurgeStandby = "재사용 캐시 비우기 (대기 목록)";
    public const string CheckFlushModified = "디스크 쓰기 대기분 쓰기";
    public const string CheckCloseApps = "고른 앱 닫기";
    public const string NonAdminLockedNotice = "현재 일반 권한이라 '재사용 캐시 비우기 (대기 목록)'와 '디스크 쓰기 대기분 쓰기'는 잠겨 있습니다.";
    public const string RestartAsAdminButton = "관리자로 다시 시작";
    public const string RunAtStartupCheck = "윈도우 시작할 때 켜기";
    public const string RunAtStartupHint = "기본값은 꺼짐입니다. 윈도우 시작 때는 일반 권한으로 켜집니다 (관리자 기능은 꺼진 채).";
    public const string RunAtStartupAdminDisabledNotice = "관리자로 실행 중에는 바꿀 수 없습니다. 일반 권한으로 켰을 때 바꿔 주세요.";
    public const string BundleCacheSectionTitle = "지난 판이 남긴 임시 파일 지우기";
    public const string BundleCacheCleanButton = "지난 판이 남긴 임시 파일 지우기";
    public const string BundleCacheConfirmDialogTitle = "지난 판이 남긴 임시 파일 지우기 확인";
    public const string BundleCacheConfirmDetail =
        "지금 판이 실행할 때 풀어 둔 폴더는 건드리지 않습니다. 다른 프로그램이 사용 중이어서 잠긴 파일이 있으면 건너뛰고 알려 드립니다.";
    public const string BundleCacheDeleteConfirmButton = "지우기";
    public const string BundleCacheEmptyPreview = "지울 지난 판 폴더가 없습니다 (0개 · 0.0 MB)";
    public const string ExcludeListTitle = "정리 제외 목록";
    public const string ExcludeListDesc = "시스템·보안 핵심 프로세스와 지금 앞에 있는 앱은 목록에 없어도 언제나 건드리지 않습니다.";
    public const string AddExcludeButton = "제외 추가";
    public const string RemoveSelectedButton = "선택 삭제";
    public const string AutoCleanListTitle = "자동 정리 목록";
    public const string AutoCleanListDesc = "사용자가 직접 넣은 프로그램만 닫기를 요청하고 5초 기다립니다. '강제로 끄기 허용'을 켠 항목만 응답 없을 때 끕니다.";
    public const string ForceKillAllowCheck = "강제로 끄기 허용";
    public const string AddListButton = "목록 추가";

    // --- 첫 실행 ---

    public const string FirstRunTitle = "MemClean 첫 실행 안내";
    public const string FirstRunIntro = "MemClean 은 기기 전체 메모리와 같은 프로그램 묶기별 사용량을 있는 그대로 재고 기록하며, 원할 때 안전하게 정리하는 트레이 도구입니다.";
    public const string FirstRunWhatHeader = "무엇을 하나요?";
    public const string FirstRunWhatBullet1 = "• 전체 메모리, 사용 가능 메모리, 약속된 메모리 (커밋), 재사용 캐시 (대기 목록)와 프로그램별 사용량을 실시간으로 기록합니다.";
    public const string FirstRunWhatBullet2 = "• 30분 동안 전용 메모리가 곧게 늘기만 하는 프로그램은 '계속 늘어남 (누수 의심)'으로 알려 드립니다 (스스로 끄지 않음).";
    public const string FirstRunWhatBullet3 = "• 정리 직전과 3초 뒤 사용 가능 메모리를 실제로 비교해 변화량을 정직하게 보여 줍니다.";
    public const string FirstRunDefaultHeader = "자동 정리 기본값과 주의할 점";
    public const string FirstRunDefaultBullet1 = "• 기본 상태: 꺼짐. 자동 정리 탭에서 직접 켜면, 메모리 사용률이 시작 기준(기본 85%)을 넘은 채 이어질 때(기본 2분, 쉬는 시간 10분) 정리합니다.";
    public const string FirstRunDefaultBullet2 = "• 기본 방법: 안 쓰는 메모리 내려놓기 (작업 집합 비우기) — 지금 앞에 있는 앱과 화면·소리 핵심 프로그램은 건드리지 않습니다.";
    public const string FirstRunDefaultBullet3 = "• 주의할 점: 내려놓은 메모리를 앱이 다시 쓰면 디스크에서 다시 읽어 오느라 잠깐 느릴 수 있으며, 자동 정리 목록에 직접 넣지 않은 앱은 닫지 않습니다.";
    public const string FirstRunTrayHint = "창을 닫으면 작업 표시줄 트레이에서 조용히 계속 기록합니다.";
    public const string FirstRunConfirmButton = "확인하고 시작하기";

    // --- 트레이 메뉴 ---

    public const string TrayMenuWindowTitle = AppTitle + " 트레이 메뉴";
    public const string TrayStatusMeasuring = "메모리 사용률 측정 중";
    public const string TrayMenuOpen = "열기";
    public const string TrayMenuCleaning = "정리하고 3초 뒤 다시 재는 중…";
    public const string TrayMenuToggleDefault = "자동 정리 켜기/끄기";
    public const string TrayMenuExit = "끝내기";

    /// <summary>트레이 메뉴의 자동 정리 켜기/끄기 라벨</summary>
    public const string TrayVmToggleTurnOff = "자동 정리 끄기 (현재 켜짐)";
    public const string TrayVmToggleTurnOn = "자동 정리 켜기 (현재 꺼짐)";
    public const string TrayNativeToggleOn = "자동 정리 켜기/끄기 (현재 켜짐)";
    public const string TrayNativeToggleOff = "자동 정리 켜기/끄기 (현재 꺼짐)";
    public const string BalloonAutoCleanDoneTitle = "자동 메모리 정리 완료";
    public const string BalloonManualCleanDoneTitle = "메모리 정리 완료";
    public const string BalloonTrayMinimizeTitle = AppTitle + " 트레이 전환 안내";
    public const string BalloonTrayMinimizeMessage = "창을 닫아도 트레이 아이콘에서 메모리를 계속 살핍니다. 완전히 끄려면 트레이 메뉴에서 '끝내기'를 누르세요.";

    public const string DesktopTrayOnlyCaption = "바탕화면 (창 닫힘 · 트레이 상주 상태)";

    // --- 대화상자(파일 저장·열기 등) ---

    public const string DialogSaveDetailTitle = "자세히 기록한 프로필 저장";
    public const string DialogSaveDetailFilter = "JSON 프로필 (*.json)|*.json";
    public const string DialogOpenProfileTitle = "메모리 프로필 파일 열기 (읽기 전용)";
    public const string DialogOpenProfileFilter = "MemClean 프로필 JSON (*.json)|*.json|모든 파일 (*.*)|*.*";
    public const string DialogExportJsonTitle = "JSON 내보내기";
    public const string DialogExportJsonFilter = "JSON 파일 (*.json)|*.json";
    public const string DialogExportCsvTitle = "CSV 내보내기";
    public const string DialogExportCsvFilter = "CSV 파일 (*.csv)|*.csv";
    public const string DialogCloseAppConfirmTitle = "프로그램 닫기 확인";

    // --- 상태 표시줄 문구 ---

    public const string StatusAdminRestartCancelled = "관리자로 다시 시작을 취소했거나 실행하지 못했습니다.";
    public const string StatusCleaningMeasuring = "정리하고 3초 뒤 사용 가능 메모리 변화를 재는 중입니다…";
    public const string NoteSkippedAdminActions = "관리자 권한이 없어 재사용 캐시 비우기와 디스크 쓰기 대기분 쓰기를 건너뛰었습니다.";
    public const string NotePrivilegeEnableFailed = "시스템 메모리 목록 권한(SeProfileSingleProcessPrivilege)을 켜지 못했습니다.";

    // --- 프로필 JSON 오류 ---

    public const string ErrProfileGeneric = "이 파일은 MemClean 프로필이 아닙니다.";
    public const string ErrProfileEmpty = "이 파일은 MemClean 프로필이 아닙니다. 파일 내용이 비어 있습니다.";
    public const string ErrProfileNotObject = "이 파일은 MemClean 프로필이 아닙니다. 올바른 JSON 객체 형식이 아닙니다.";
    public const string ErrProfileWrongFormat = "이 파일은 MemClean 프로필이 아닙니다. 파일 형식이 'memclean-profile'이 아닙니다.";
    public const string ErrProfileWrongVersion = "이 파일은 MemClean 프로필이 아닙니다. 지원하지 않는 프로필 버전입니다 (현재 버전 1만 지원).";
    public const string ErrProfileNullDoc = "이 파일은 MemClean 프로필이 아닙니다. 프로필 내용을 읽을 수 없습니다.";
    public const string ErrProfileInvalidJson = "이 파일은 MemClean 프로필이 아닙니다. JSON 형식이 올바르지 않거나 손상된 파일입니다.";
    public const string ErrProfileFileNotFound = "선택한 프로필 파일을 찾을 수 없습니다.";
    public const string ErrProfileReadFailed = "파일을 읽는 중 문제가 생겼습니다. 다른 프로그램에서 사용 중인지 확인해 주세요.";

    // --- 안드로이드 쉘 전용 문구 ---

    public const string PlatformAndroid = "안드로이드";
    public const string ActionTrimWorkingSets = "안 쓰는 메모리 내려놓기 (작업 집합 비우기)";
    public const string ActionPurgeStandby = "재사용 캐시 비우기 (대기 목록)";
    public const string ActionFlushModified = "디스크 쓰기 대기분 쓰기";
    public const string ActionCloseApps = "고른 앱 닫기";
    public const string ActionForceCloseApps = "고른 앱 닫기 (강제로 끄기)";
    public const string ActionKillBackground = "뒤에 있는 앱 끄기";
    public const string ActionShizukuKill = "뒤에 있는 앱 끄기 (고급 모드)";
    public const string ActionShizukuForceStop = "뒤에 있는 앱 강제로 끄기 (고급 모드)";
    public const string ActionClearOwnCache = "임시 데이터 비우기 (이전 판)";

    /// <summary>Android 발열 상태(일반 사용자용 문구)</summary>
    public const string ThermalNominal = "보통";

    public const string ThermalFair = "약간 높음";
    public const string ThermalSerious = "높음";
    public const string ThermalCritical = "매우 높음";

    /// <summary>
    /// 정리 기록 <see cref="CleanupRecord.Trigger"/>에 담기는 값 (<c>"auto"</c> · <c>"manual"</c>)의 표시 라벨.
    /// </summary>
    public const string TriggerAuto = "자동";

    public const string TriggerManual = "직접";

    /// <summary>정리 결과 실패 구분 — 카테고리별 사용자용 이유</summary>
    public const string FailReasonProtectedSystem = "시스템 보호";

    public const string FailReasonNeedsAdmin = "관리자 권한 필요";
    public const string FailReasonAccessDenied = "권한 없음";
    public const string FailReasonExited = "이미 끝남";
    public const string FailReasonOther = "그 밖";
    public const string FailReasonNoDetail = "자세한 이유 없음";

    // --- 전문 용어 풀이 (마우스를 대면 나오는 말풍선) ---

    /// <summary>대시보드·시스템 자원 카드의 전체 메모리</summary>
    public const string TipTotalMemory =
        "운영체제가 쓸 수 있는 RAM 전체 크기입니다. 하드웨어가 따로 잡아 둔 몫이 빠져 설치된 용량보다 조금 작을 수 있습니다.";

    /// <summary>전체 메모리에서 쓰고 있는 비율</summary>
    public const string TipUsedPercent =
        "전체 메모리 중 지금 쓰고 있는 몫입니다 ((전체 − 사용 가능) ÷ 전체).";

    /// <summary>지금 앱에 바로 내줄 수 있는 메모리</summary>
    public const string TipAvailableMemory =
        "지금 앱에 바로 내줄 수 있는 메모리입니다. 완전히 빈 메모리와, 언제든 비울 수 있는 재사용 캐시를 합한 값입니다.";

    /// <summary>대기 목록 = 재사용 캐시</summary>
    public const string TipStandbyCache =
        "다시 열 때 빨리 쓰려고 메모리에 남겨 둔 데이터입니다. 이미 사용 가능 메모리에 들어 있고, 다른 앱이 필요하면 운영체제가 먼저 비워 씁니다.";

    /// <summary>시스템 캐시</summary>
    public const string TipSystemCache =
        "윈도우가 파일 읽고 쓰기를 빠르게 하려고 쓰는 메모리입니다. 크기는 윈도우가 알아서 조절합니다.";

    /// <summary>커널 메모리</summary>
    public const string TipKernelMemory =
        "윈도우와 드라이버가 쓰는 메모리입니다. 이 앱은 건드리지 않습니다.";

    /// <summary>약속된 메모리 (커밋 차지)</summary>
    public const string TipCommitCharge =
        "윈도우가 프로그램들에 쓰라고 약속해 둔 메모리 합계입니다. RAM 과 페이지 파일에 나뉘어 있어 RAM 사용량과 다릅니다.";

    /// <summary>커밋 한도</summary>
    public const string TipCommitLimit =
        "RAM 과 지금 페이지 파일 크기를 합한 값입니다. 약속된 메모리가 여기에 닿으면 프로그램이 메모리를 더 받지 못합니다.";

    /// <summary>작업 집합 (RAM 사용)</summary>
    public const string TipWorkingSet =
        "프로그램이 지금 RAM 에 올려 두고 쓰는 양입니다. 여러 프로그램이 같이 쓰는 부분이 각자에게 들어가, 묶음 합계는 실제보다 클 수 있습니다.";

    /// <summary>전용 메모리 (커밋 전용)</summary>
    public const string TipPrivateMemory =
        "이 프로그램만 쓰려고 약속받은 메모리입니다. 일부는 페이지 파일에 있을 수 있어 RAM 사용과 다릅니다. 누수를 볼 때 이 값을 씁니다.";

    /// <summary>수정됨</summary>
    public const string TipModifiedList =
        "내용이 바뀌어 디스크에 먼저 써야 비울 수 있는 메모리입니다.";

    /// <summary>완전히 빈 메모리</summary>
    public const string TipFreeZeroList =
        "아무 데이터도 없는 RAM 입니다. 이 값이 작아도 재사용 캐시가 넉넉하면 괜찮습니다.";

    /// <summary>페이지 폴트</summary>
    public const string TipHardFault =
        "RAM 에 없어서 디스크에서 읽어 온 횟수입니다. 고장이 아닙니다. 프로그램을 처음 열 때도 늘고, 계속 높으면 RAM 이 빠듯하다는 신호일 수 있습니다.";

    /// <summary>페이지 파일 / 스왑</summary>
    public const string TipPageFile =
        "RAM 이 모자랄 때 윈도우가 디스크에 데이터를 잠시 맡기는 파일입니다.";

    /// <summary>PSS</summary>
    public const string TipPss =
        "앱이 혼자 쓰는 메모리에, 여러 앱이 같이 쓰는 메모리를 나눠 가진 몫을 더한 값입니다. 윈도우의 '전용 메모리' 와 재는 법이 달라 바로 견주지 않습니다.";

    /// <summary>30분 변화</summary>
    public const string TipDelta30Min =
        "30분 전보다 늘어난 (+) 또는 줄어든 (−) 양입니다 (PC 는 전용 메모리, 안드로이드는 앱 몫 메모리).";

    /// <summary>계속 늘어남 (누수 의심)</summary>
    public const string TipLeakSuspect =
        "30분 동안 거의 곧게 늘기만 했습니다. 누수일 수 있지만 확정은 아닙니다. 그 앱을 껐다 켜 보면 알 수 있습니다.";

    /// <summary>같은 프로그램 묶기</summary>
    public const string TipProcessGroup =
        "같은 실행 파일 (.exe) 로 뜬 여러 프로세스를 한 줄로 합쳐 보여 줍니다.";

    /// <summary>자세히 기록 버튼</summary>
    public const string TipDetailRecord =
        "고른 프로그램 하나를 1초마다 최대 1시간 기록합니다.";

    /// <summary>자동 정리 시작 기준</summary>
    public const string TipRuleThreshold =
        "메모리 사용률이 이 값 이상이면 자동 정리를 합니다.";

    /// <summary>넘은 채 이어진 시간</summary>
    public const string TipRuleDuration =
        "기준을 넘은 상태가 이만큼 이어져야 정리합니다. 0분이면 재자마자.";

    /// <summary>쉬는 시간 (쿨다운)</summary>
    public const string TipRuleCooldown =
        "자동 정리 한 번 뒤, 다음 자동 정리까지 기다리는 최소 시간입니다. 손으로 한 정리도 셉니다.";

    /// <summary>정리 제외 목록</summary>
    public const string TipExcludeList =
        "정리할 때 건드리지 않을 프로그램입니다.";

    /// <summary>자동 정리 목록</summary>
    public const string TipAutoCleanList =
        "자동 정리 때 닫을 프로그램입니다. 사용자가 직접 넣은 것만 닫습니다.";

    /// <summary>강제로 끄기 허용</summary>
    public const string TipForceKillAllow =
        "보통 닫기에 응답하지 않으면 강제로 끕니다. 저장하지 않은 작업은 사라집니다. 안드로이드는 그 앱의 알람·알림도 다음에 열 때까지 멈춥니다.";

    /// <summary>작업 집합 비우기</summary>
    public const string TipTrimWorkingSets =
        "앱을 끄지 않고, 지금 안 쓰는 부분을 RAM 에서 내려놓게 합니다. 앱이 다시 쓰면 디스크에서 다시 읽어 와 잠깐 느릴 수 있습니다.";

    /// <summary>재사용 캐시 비우기 (대기 목록)</summary>
    public const string TipPurgeStandby =
        "재사용 캐시를 완전히 빈 메모리로 바꿉니다. 사용 가능 메모리 숫자는 거의 그대로이고, 방금 쓴 앱을 다시 열 때 잠깐 느릴 수 있습니다. 관리자만.";

    /// <summary>디스크 쓰기 대기분 쓰기</summary>
    public const string TipFlushModified =
        "디스크에 써야 비울 수 있던 메모리를 먼저 디스크에 써서 비울 수 있게 합니다. 관리자만.";

    /// <summary>고른 앱 닫기</summary>
    public const string TipCloseApps =
        "자동 정리 목록에 넣은 프로그램에 닫기를 요청합니다. 저장하지 않은 작업이 있으면 먼저 저장하세요.";

    /// <summary>지금 정리 버튼</summary>
    public const string TipCleanNow =
        "고른 방법으로 지금 정리하고, 3초 뒤 사용 가능 메모리를 다시 잽니다. 90초 뒤에 한 번 더 잽니다.";

    /// <summary>Android 지난 판 임시 데이터 정리</summary>
    public const string TipBundleCacheClean =
        "MemClean 지난 판이 실행할 때 풀어 둔 파일만 지웁니다. 지금 판과 다른 파일은 건드리지 않습니다.";

    /// <summary>정리 결과</summary>
    public const string TipCleanupResult =
        "정리 3초 뒤 사용 가능 메모리에서 정리 직전 값을 뺀 것입니다. 그사이 다른 프로그램의 움직임도 들어갑니다.";

    /// <summary>재사용 캐시 비우기 결과 따로 표시</summary>
    public const string TipPurgeStandbyResult =
        "재사용 캐시 비우기는 사용 가능 메모리를 거의 바꾸지 않으므로 따로 보여 줍니다.";

    /// <summary>90초 뒤 표시</summary>
    public const string TipAfter90sResult =
        "정리 효과가 금방 돌아오는지 보려고 90초 뒤에 한 번 더 잽니다. 앱들이 다시 메모리를 쓰면 이 값이 작아집니다.";

    /// <summary>정리 못 한 것 묶음</summary>
    public const string TipFailedCount =
        "정리하려 했지만 건드리지 못한 프로세스 수입니다. 대부분 정상입니다.";

    /// <summary>시스템 보호</summary>
    public const string TipProtectedSystem =
        "윈도우가 보호하거나, 이 권한으로는 열어 볼 수도 없는 시스템 프로세스입니다. 정상입니다.";

    /// <summary>관리자 권한 필요</summary>
    public const string TipNeedsAdmin =
        "관리자로 다시 시작하면 정리할 수 있는 프로세스입니다.";

    /// <summary>권한 없음</summary>
    public const string TipAccessDenied =
        "이 앱에 그 일을 할 권한이 없었습니다 (예: Shizuku 연결이 끊김).";

    /// <summary>이미 끝남</summary>
    public const string TipExited =
        "정리하려는 사이 스스로 끝난 프로세스입니다.";

    /// <summary>그 밖</summary>
    public const string TipOtherError =
        "그 밖의 이유입니다. 괄호 안은 운영체제 오류 번호입니다.";

    /// <summary>관리자로 다시 시작 버튼</summary>
    public const string TipRestartAsAdmin =
        "UAC 창이 뜨면 직접 허용해 주세요. 관리자로 켜야 재사용 캐시 비우기와 디스크 쓰기 대기분 쓰기를 할 수 있습니다.";

    /// <summary>윈도우 시작할 때 켜기</summary>
    public const string TipRunAtStartup =
        "윈도우 시작 때는 일반 권한으로 켜집니다 (관리자 기능은 꺼진 채).";

    public const string TipRunAtStartupAdminDisabled =
        "관리자 보호가 켜진 PC 에서는 관리자 쪽 설정이 따로 저장되어, 여기서 바꾸면 다음 로그인 때 적용되지 않을 수 있습니다.";

    /// <summary>건너뛸 프로세스 이유</summary>
    public const string TipSkipTrimReason =
        "내려놓으면 화면이나 소리가 잠깐 끊길 수 있는 프로그램, 윈도우가 압축해 둔 메모리, 윈도우 핵심, 이 앱 자신은 건드리지 않습니다.";

    /// <summary>정리 결과 표 — 사용 가능 메모리에 변화가 없을 때</summary>
    public const string CleanupDeltaUnchangedCell = "거의 그대로";

    /// <summary>90초 뒤 칸 접미</summary>
    public const string After90sUnchangedSuffix = " · 90초 뒤 거의 그대로";

    // --- 대시보드 부가 항목 (메모리 부족 상태) ---

    public const string ExtraLowMemory = "메모리 부족 상태: 예";

    // --- $ 보간 문자열 헬퍼 (상세 결과·상태 줄 등) ---

    public static string FormatCount(int count) => $"{count}개";

    public static string FormatSampleTimes(int count) => $"{count}회";

    public static string FormatChartThreshold(int roundedPercent) => $"기준 {roundedPercent}%";

    public static string FormatCooldownRemainingStatus(int remainingMinutes) =>
        $"쉬는 중 ({remainingMinutes}분 남음)";

    public static string FormatLowEffectRestStatus(int remainingMinutes) =>
        $"효과가 작아 자동 정리를 쉬는 중 ({remainingMinutes}분 남음)";

    // --- 정리 직후 게이지 아래 보조 문구 ---

    public static string FormatAvailableMemory(string formattedBytes) => "사용 가능 메모리 " + formattedBytes;

    public static string FormatModifiedMemory(string modifiedText) => "디스크 쓰기 대기 (수정됨) " + modifiedText;

    public static string FormatFreeZeroMemory(string freeZeroText) => "완전히 빈 메모리 " + freeZeroText;

    public static string FormatModifiedAndFreeZero(string modifiedText, string freeZeroText) =>
        FormatModifiedMemory(modifiedText) + " · " + FormatFreeZeroMemory(freeZeroText);

    public static string FormatSystemCacheValue(string cacheText) => "시스템 캐시 " + cacheText;

    public static string FormatKernelValue(string kernelText) => "윈도우 핵심 (커널) " + kernelText;

    public static string FormatCacheAndKernel(string cacheText, string kernelText) =>
        FormatSystemCacheValue(cacheText) + " · " + FormatKernelValue(kernelText);

    // --- 정리 요약 본문 ---

    public static string FormatCleanupIncreasedSummary(string positiveBytesText, string beforePct, string afterPct) =>
        $"사용 가능 +{positiveBytesText} (정리 전 {beforePct} → 3초 뒤 {afterPct})";

    public static string FormatCleanupDecreasedSummary(string negativeBytesText, string beforePct, string afterPct) =>
        $"사용 가능 {negativeBytesText} (정리 전 {beforePct} → 3초 뒤 {afterPct}) · 그사이 다른 프로그램이 더 썼을 수 있음";

    public static string FormatCleanupUnchangedSummary(string beforePct, string afterPct) =>
        $"사용 가능 메모리가 거의 그대로 (정리 전 {beforePct} → 3초 뒤 {afterPct})";

    public static string FormatPurgeStandbySuffix(string beforeStandbyText) =>
        " · 재사용 캐시 " + beforeStandbyText + " → 완전히 빈 메모리로";

    public static string FormatAfter90sIncreasedSuffix(string positiveBytesText) =>
        " · 90초 뒤 사용 가능 +" + positiveBytesText;

    public static string FormatAfter90sDecreasedSuffix(string negativeBytesText) =>
        " · 90초 뒤 사용 가능 " + negativeBytesText;

    public static string FormatDoNotCleanReason(string reason) => DoNotCleanPrefix + reason;

    // --- 풀이 말풍선 줄 조립 ---

    /// <summary>정리 결과 요약 칸의 말풍선 (이 줄 자체 + 재사용 캐시 줄 · 90초 뒤 줄)</summary>
    public static string BuildCleanupSummaryTooltip(bool hasPurgeStandby, bool hasAfter90s)
    {
        var lines = new List<string>(capacity: 3) { TipCleanupResult };
        if (hasPurgeStandby) lines.Add(TipPurgeStandbyResult);
        if (hasAfter90s) lines.Add(TipAfter90sResult);
        return string.Join("\n", lines);
    }

    /// <summary>「정리 못 한 것」안의 항목별 풀이 — Core 의
    /// <see cref="CleanupFailureBreakdown"/> 묶음(시스템 보호 · 관리자 권한 필요 · 권한 없음 · 이미 끝남 · 그 밖)에 맞춰 한 줄씩</summary>
    public static string BuildFailedReasonsTooltip(CleanupFailureBreakdown? breakdown)
    {
        // breakdown 이 없을 때(예전에 기록된 데이터 등)는 네 가지를 모두 적어 둔다
        var lines = new List<string>(capacity: 5) { TipFailedCount };
        if (breakdown == null)
        {
            lines.Add("• " + FailReasonProtectedSystem + ": " + TipProtectedSystem);
            lines.Add("• " + FailReasonNeedsAdmin + ": " + TipNeedsAdmin);
            lines.Add("• " + FailReasonExited + ": " + TipExited);
            lines.Add("• " + FailReasonOther + ": " + TipOtherError);
            return string.Join("\n", lines);
        }

        if (breakdown.ProtectedSystem is > 0) lines.Add("• " + FailReasonProtectedSystem + ": " + TipProtectedSystem);
        if (breakdown.NeedsAdmin is > 0) lines.Add("• " + FailReasonNeedsAdmin + ": " + TipNeedsAdmin);
        if (breakdown.AccessDenied is > 0) lines.Add("• " + FailReasonAccessDenied + ": " + TipAccessDenied);
        if (breakdown.Exited is > 0) lines.Add("• " + FailReasonExited + ": " + TipExited);
        if (breakdown.Other is > 0) lines.Add("• " + FailReasonOther + ": " + TipOtherError);
        // 분류된 수가 하나도 없는 드문 경우(줄 맨 앞 안내만 있는 상태)는 네 묶음을 모두 적어 둔다
        if (lines.Count == 1)
        {
            lines.Add("• " + FailReasonProtectedSystem + ": " + TipProtectedSystem);
            lines.Add("• " + FailReasonNeedsAdmin + ": " + TipNeedsAdmin);
            lines.Add("• " + FailReasonExited + ": " + TipExited);
            lines.Add("• " + FailReasonOther + ": " + TipOtherError);
        }

        return string.Join("\n", lines);
    }

    /// <summary>대시보드 맨 윗줄 띠의 말풍선 — 요약 칸 + 못 한 것 풀이를 함께 건다</summary>
    public static string BuildLastCleanupBannerTooltip(
        bool hasPurgeStandby,
        bool hasAfter90s,
        CleanupFailureBreakdown? breakdown)
    {
        return BuildCleanupSummaryTooltip(hasPurgeStandby, hasAfter90s) + "\n"
               + BuildFailedReasonsTooltip(breakdown);
    }

    // --- 정리 기록 표시 헬퍼 ---

    /// <summary>기록 탭 정리 기록 표의 "정리 전 → 3초 뒤" 칸 표시 형식</summary>
    public static string FormatBeforeAfterCell(
        string beforePct,
        string afterPct,
        string beforeAvail,
        string afterAvail) =>
        $"{beforePct} → {afterPct} (사용 가능 {beforeAvail} → {afterAvail})";

    /// <summary>기타 실패를 화면용으로 풀어 말한다: <paramref name="codeText"/>가 비어 있거나 "0"이면 "그 밖",
    /// 아니면 "그 밖(오류 N)"</summary>
    public static string FormatOtherErrorReason(string codeText)
    {
        if (string.IsNullOrWhiteSpace(codeText) || codeText == "0")
            return FailReasonOther;
        return FailReasonOther + "(오류 " + codeText + ")";
    }

    /// <summary>정리 못 한 수와 그 이유 풀이 — 묶음(시스템·관리자·권한 없음·이미 끝남·그 밖) 순서로 이어 붙이고, 오류 번호별 칸에 수가 있으면
    /// 「그 밖(오류 N) 수」로 덧붙인다</summary>
    public static string FormatFailedCountWithBreakdown(int failed, CleanupFailureBreakdown? breakdown)
    {
        if (failed <= 0)
            return $"정리 못 한 것 {failed}개";

        if (breakdown == null)
            return $"정리 못 한 것 {failed}개 ({FailReasonNoDetail})";

        if (breakdown.TotalFailed <= 0)
            return $"정리 못 한 것 {failed}개 ({FailReasonNoDetail})";

        var parts = new List<string>(capacity: 5);
        if (breakdown.ProtectedSystem is > 0) parts.Add($"{FailReasonProtectedSystem} {breakdown.ProtectedSystem}");
        if (breakdown.NeedsAdmin is > 0) parts.Add($"{FailReasonNeedsAdmin} {breakdown.NeedsAdmin}");
        if (breakdown.AccessDenied is > 0) parts.Add($"{FailReasonAccessDenied} {breakdown.AccessDenied}");
        if (breakdown.Exited is > 0) parts.Add($"{FailReasonExited} {breakdown.Exited}");
        if (breakdown.Other is > 0)
        {
            var otherTotal = breakdown.Other.Value;
            var dictSumOther = 0;
            if (breakdown.OtherCodes is { Count: > 0 })
            {
                var codeRows = breakdown.OtherCodes
                    .Where(static kv => kv.Value > 0)
                    .OrderByDescending(static kv => kv.Value)
                    .ThenBy(static kv => CleanupFailureBreakdownJsonConverter.ParseCodeSortKey(kv.Key))
                    .ThenBy(static kv => kv.Key, StringComparer.Ordinal)
                    .Take(20);
                foreach (var kv in codeRows)
                {
                    parts.Add($"{FormatOtherErrorReason(kv.Key)} {kv.Value}");
                    dictSumOther += kv.Value;
                }
            }

            // 오류 번호별로 나뉘지 않은 기타 수는 번호 없는 꼬리표로 덧붙인다
            if (dictSumOther == 0)
            {
                parts.Add(FailReasonOther + " " + otherTotal);
            }
            else if (otherTotal > dictSumOther)
            {
                parts.Add(FailReasonOther + " " + (otherTotal - dictSumOther));
            }
        }

        // 전체 실패 수는 있는데 분류된 이유가 하나도 없으면 자세한 이유 없음 안내로 메운다
        if (parts.Count == 0)
            return $"정리 못 한 것 {failed}개 ({FailReasonNoDetail})";

        return $"정리 못 한 것 {failed}개 ({string.Join(" · ", parts)})";
    }

    public static string FormatTargetsAndFailed(
        int targets,
        int failed,
        CleanupFailureBreakdown? breakdown,
        string separator = ", ") =>
        $"대상 {targets}개{separator}{FormatFailedCountWithBreakdown(failed, breakdown)}";

    public static string FormatLastCleanupBanner(
        DateTimeOffset timestamp,
        string triggerLabel,
        string summary,
        int targets,
        int failed,
        CleanupFailureBreakdown? breakdown) =>
        $"마지막 정리 ({timestamp:HH:mm}, {triggerLabel}): {summary} · {FormatTargetsAndFailed(targets, failed, breakdown, separator: ", ")}";

    public static string FormatStatusCleanupCompleted(
        string summary,
        int targets,
        int failed,
        CleanupFailureBreakdown? breakdown) =>
        $"정리 완료: {summary} ({FormatTargetsAndFailed(targets, failed, breakdown, separator: ", ")})";

    public static string FormatTrayBalloonCleanupBody(
        string summary,
        int targets,
        int failed,
        CleanupFailureBreakdown? breakdown) =>
        $"{summary} ({FormatTargetsAndFailed(targets, failed, breakdown, separator: ", ")})";

    /// <summary>트레이 아이콘 마우스 올림 — 앱 자신의 메모리 한 줄을 덧붙인다</summary>
    public static string FormatTrayTooltip(
        string usedPercentText,
        string availText,
        string selfMemText) =>
        $"{AppTitle} - 메모리 사용률 {usedPercentText} (사용 가능 {availText}) · {AppTitle} 자신: {selfMemText}";

    /// <summary>대시보드 하단 자신의 메모리 긴 줄 — <paramref name="trayMbText"/>는 트레이 값, <paramref name="workerMbText"/>는 창 프로세스 값</summary>
    public static string FormatSelfMemoryDashboardLine(string trayMbText, string workerMbText) =>
        "MemClean 자신: 트레이 " + trayMbText + " + 창 " + workerMbText;

    /// <summary>대시보드 자신의 메모리 합계 줄</summary>
    public static string FormatSelfMemoryDashboardDetail(string totalMbText) =>
        "합계 " + totalMbText + " (전용 메모리 기준 · 창을 닫으면 트레이만 남습니다)";

    /// <summary>트레이 메뉴 맨 위 상태 줄</summary>
    public static string FormatTrayMenuStatus(string usedPercentText, string availableText) =>
        "메모리 사용률 " + usedPercentText + " · " + availableText;

    public static string FormatLeakBalloonTitle(string processName) => "메모리가 계속 늘어남: " + processName;

    /// <summary>메모리가 계속 늘어나는 프로그램 알림 본문</summary>
    public static string FormatLeakBalloonFromVm(string processName, string deltaBytesText) =>
        $"'{processName}'의 전용 메모리가 지난 30분 동안 {deltaBytesText} 늘어났습니다 (계속 늘어남 · 누수 의심). 스스로 끄지는 않습니다.";

    public static string FormatLeakBalloonFromTray(string processName, string deltaBytesText) =>
        $"'{processName}'의 전용 메모리가 지난 30분 동안 {deltaBytesText} 늘어났습니다 (계속 늘어남 · 누수 의심).";

    public static string FormatProcessSummary(int groupCount, int totalProcessCount, int leakCount)
    {
        if (leakCount <= 0)
        {
            return $"같은 프로그램 묶기 {groupCount}개 (전체 프로세스 {totalProcessCount}개)";
        }

        return $"같은 프로그램 묶기 {groupCount}개 (전체 프로세스 {totalProcessCount}개 · {StatusLeakSuspectFull} {leakCount}개)";
    }

    /// <summary>표의 선택 줄 안 쓰는 메모리 내려놓기 단독 실행 결과</summary>
    public static string FormatSingleTrimDone(string name, int targets, int failed) =>
        $"'{name}' 안 쓰는 메모리 내려놓기 완료 (대상 {targets}개 · 정리 못 한 것 {failed}개)";

    public static string FormatCloseProcessPrompt(string name, int count) =>
        $"정말로 '{name}' ({count}개 프로세스)을(를) 닫으시겠습니까?\n" +
        "저장하지 않은 작업이 있으면 먼저 저장해 주세요.";

    public static string FormatCloseProcessDone(string name, int closed, int total) =>
        $"'{name}' 닫기 요청 완료 (닫힘 확인: {closed}/{total}개)";

    public static string FormatExcludedRemoved(string name) =>
        $"'{name}'을(를) 정리 제외 목록에서 뺐습니다.";

    public static string FormatExcludedAdded(string name) =>
        $"'{name}'을(를) 정리 제외 목록에 넣었습니다.";

    public static string FormatAutoCleanRemoved(string name) =>
        $"'{name}'을(를) 자동 정리 목록에서 뺐습니다.";

    public static string FormatAutoCleanAdded(string name) =>
        $"'{name}'을(를) 자동 정리 목록에 넣었습니다.";

    public static string FormatProtectedCannotAutoClean(string rawName) =>
        $"'{rawName}'은(는) 시스템 보호 대상이므로 자동 정리 목록에 넣을 수 없습니다.";

    public static string FormatDetailRecordStarted(string name) =>
        $"'{name}' 자세히 기록 (1초 간격)을 시작했습니다 (최대 1시간).";

    public static string FormatDetailRecordProgress(string name, int minutes, int seconds, int sampleCount) =>
        $"'{name}' 자세히 기록 중 ({minutes:D2}:{seconds:D2} / 60:00, 샘플 {sampleCount}개)";

    public static string FormatDetailRecordSaved(string fileName) =>
        "자세히 기록한 프로필을 저장했습니다: " + fileName;

    public static string FormatDetailRecordAutoSaved(string fileName) =>
        "자세히 기록한 프로필을 데이터 폴더에 자동 저장했습니다: " + fileName;

    public static string FormatProfileErrorDetail(string fileName) =>
        "선택한 파일: " + fileName + "\nPC·안드로이드·iOS 용 MemClean 에서 내보낸 프로필(버전 1 JSON) 파일만 열 수 있습니다. 현재 PC 기록에는 아무 영향이 없습니다.";

    /// <summary>읽기 전용 프로필 요약 문구</summary>
    public static string FormatProfileMetaBasic(int sampleCount, int intervalSec) =>
        $"샘플 {sampleCount}개 · 간격 {intervalSec}초";

    public static string FormatProfileMetaWithExtra(int sampleCount, string extraSummary) =>
        $"샘플 {sampleCount}개 · {extraSummary}";

    public static string FormatProfileChartTitle(string rangeStr, bool isIos) =>
        isIos
            ? "프로필 메모리 사용률 (" + rangeStr + " · 추정)"
            : "프로필 메모리 사용률 (" + rangeStr + ")";

    public static string FormatProfileChartStats(double minPct, double maxPct, double lastPct) =>
        $"최소 {CapacityFormatter.FormatUsagePercent(minPct)} · 최대 {CapacityFormatter.FormatUsagePercent(maxPct)} · 마지막 {CapacityFormatter.FormatUsagePercent(lastPct)}";

    // --- 프로필 화면 문구 ---

    public static string FormatProfileCleanupHeader(int count) => $"정리 기록 표 ({count}건)";

    public static string FormatProfileProcessHeader(int count, bool isAndroid) =>
        isAndroid
            ? $"앱별 메모리 표 (앱 몫 메모리 (PSS) · {count}개)"
            : $"앱 · 프로그램별 메모리 표 ({count}개)";

    public static string FormatStatusProfileOpened(string fileName) =>
        "읽기 전용으로 프로필을 열었습니다: " + fileName + " (현재 PC 기록과 섞이지 않음)";

    public static string FormatStatusJsonExported(string fileName) => "JSON 프로필을 내보냈습니다: " + fileName;

    public static string FormatStatusCsvExported(string fileName) => "CSV 파일을 내보냈습니다: " + fileName;

    // --- 대시보드 자원 카드 부가 항목 ("이름 값" 접두사 규칙) ---

    public static string ExtraCommit(string formatted) => "약속된 메모리 (커밋) " + formatted;

    /// <summary>RAM 재사용 캐시 (PC dashboard label)</summary>
    public static string ExtraStandby(string formatted) => "재사용 캐시 (대기 목록) " + formatted;

    /// <summary>RAM 재사용 캐시 (Android dashboard label)</summary>
    public static string ExtraCached(string formatted) => "재사용 캐시 " + formatted;

    public static string ExtraSwapTotal(string formatted) => "스왑 (zram) " + formatted;

    public static string ExtraCompressed(string formatted) => "압축된 메모리 " + formatted;

    /// <summary>발열 상태 (Android)</summary>
    public static string ExtraThermal(string stateLabel) => "발열 상태: " + stateLabel;

    // --- Android 임시 데이터 정리 확인창 ---

    public static string FormatBundleCachePreview(int folderCount, string sizeText)
    {
        if (folderCount <= 0)
        {
            return BundleCacheEmptyPreview;
        }

        return $"지울 폴더 {folderCount}개 · 합계 {sizeText} (지금 실행 중인 판은 남김)";
    }

    public static string FormatBundleCacheConfirmMessage(int folderCount, string sizeText) =>
        $"지난 판이 남긴 임시 폴더 {folderCount}개 (합계 {sizeText})를 지울까요?";

    public static string FormatBundleCacheCleanDone(
        int deletedFolderCount,
        string freedSizeText,
        int skippedLockedCount)
    {
        if (skippedLockedCount <= 0)
        {
            return $"지난 판 폴더 {deletedFolderCount}개 ({freedSizeText})를 지웠습니다.";
        }

        return $"지난 판 폴더 {deletedFolderCount}개 ({freedSizeText}) 지우기 완료 · 못 지운 것 {skippedLockedCount}개";
    }
}
