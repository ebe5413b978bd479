-- Activities that are finished while the process element they name still waits (Running), with the user
-- who owns them; IsWrongResultSelected is 1 where the activity has a result that the process does not take.
CREATE VIEW tsp_GetProcessActivityStalled AS
SELECT e.Id AS ElementUId, a.Id AS ActivityId, u.Name AS UserName,
	CASE WHEN a.ResultId IS NULL THEN 0 ELSE 1 END AS IsWrongResultSelected
FROM Activity a
	INNER JOIN ActivityStatus s ON s.Id = a.StatusId
	INNER JOIN SysProcessElementData e ON e.Id = a.ProcessElementId
	INNER JOIN SysAdminUnit u ON u.ContactId = a.OwnerId
WHERE s.Finish = 1 AND e.Status = 1;
