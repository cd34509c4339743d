-- @User nvarchar(100) = NULL
SELECT json_object('columns', json_array('Id', 'Name', 'Area'),
       'rows', json((SELECT json_group_array(json_object('Id', Id, 'Name', Name, 'Area', Area)) FROM Lines))) AS "JSON::nvarchar";
