using System;
using System.Collections.Generic;
using PrileNix.Contracts.Lists;
using PrileNix.Contracts.Server;

namespace PrileNix.Infrastructure.Lists;

/// <summary>
/// Портированное к серверу объявление типизированного списка: компактный
/// контракт контроллера с <c>Metadata</c> вместо <c>ClrType</c>,
/// именованные модели вместо анонимных.
/// </summary>
/// <param name="Key">Ключ списка (имя раздела креда).</param>
/// <param name="TitleKey">I18n-ключ заголовка в <c>result.Title</c> snapshot.</param>
/// <param name="RootEntity">Сущность верхнего уровня.</param>
/// <param name="Permission">Требуемое право; <see langword="null"/>: всем.</param>
/// <param name="Factory">Объявление списка — сервер прогоняет его простой моделью.</param>
/// <param name="RequiredPaths">Пути, обязательные для валидации.</param>
public sealed record ListDefinitionModel(
	string Key,
	string TitleKey,
	string RootEntity,
	string Permission,
	ListLayout Factory,
	IReadOnlyList<string> RequiredPaths)
{
	/// <summary>
	/// The empty default means PanelFilter finds nothing and returns null when no filters are set,
	/// rather than failing on a missing dictionary.
	/// </summary>
	private readonly IReadOnlyDictionary<string, ListPanelFilterRegistration> panelFilters =
		new Dictionary<string, ListPanelFilterRegistration>(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// The empty default means a list with no panel dropdowns reports no choices instead of null.
	/// </summary>
	private readonly IReadOnlyList<string> panelChoices = [];

	/// <summary>Серверные панельные фильтры этого списка — реестром по
	/// <see cref="Key"/>.</summary>
	public IReadOnlyDictionary<string, ListPanelFilterRegistration> PanelFilters
	{
		get => panelFilters;
		// Init keeps the given dictionary itself, with its own comparer, in place of the default.
		// Its keys are looked up without the leading "#", so "#status" finds "status".
		init => panelFilters = value;
	}

	/// <summary>Пути выпадающих выборов панельных фильтров — параметр снимка
	/// <c>#panel:{choice}</c> (экран дропдауна получает варианты готовыми).</summary>
	public IReadOnlyList<string> PanelChoices
	{
		get => panelChoices;
		// Init replaces the whole list, so setting it once fixes every dropdown path for this
		// list.
		init => panelChoices = value;
	}

	/// <summary>Серверный панельный фильтр по пути <paramref name="path"/>
	/// (или «<c>#</c>»-префиксом); сверх него действует клиентский фильтр колонки.
	/// Фильтр с <see cref="ListPanelFilterRegistration.Permission"/>, выданным
	/// не всем, виден только носителям этого права — без него снимок не содержит
	/// строк, который сам фильтр мог бы исключить.</summary>
	public ListPanelFilterRegistration PanelFilter(string path, IReadOnlySet<string> permissions) =>
		ListPanel.IsSpecial(path) &&
		panelFilters.TryGetValue(path["#".Length..], out var filter) &&
		(filter.Permission is null || permissions.Contains(filter.Permission))
			? filter
			: null;
}

/// <summary>Шаг разрешения пути — узел дерева прогонки.</summary>
/// <param name="Prefix">Видимый префикс этого узла.</param>
/// <param name="Relation">Ссылка, своротившая к этому шагу, или <see langword="null"/>.</param>
/// <param name="Target">Сущность этого шага.</param>
public sealed record ListPathStep(string Prefix, ListRelationModel Relation, ListEntityModel Target);

/// <summary>
/// Путь, разрешённый в портированной простой модели: его шаги и выбораемое
/// базовое поле. Зеркало клиентского <c>ListResolvedPath</c>,
/// но над серверной моделью.
/// </summary>
/// <param name="Path">Путь целиком.</param>
/// <param name="Steps">Цепочка шагов.</param>
/// <param name="Field">Выбораемое поле.</param>
public sealed record ResolvedListPath(
	string Path,
	IReadOnlyList<ListPathStep> Steps,
	ListFieldModel Field);
